namespace EvoInterfaceControl.ContextControl
{
    public enum ColorAdaptationMatrixPreset
    {
        Custom,
        Sun,
        Cloud,
        Fluorescent,
        Incandescent,
        YellowSpot,
        WhiteSpot,

        // The plate reader's names for its LightingType, each on the preset with the nearest light source.
        Neutral = Sun,
        DlInverse = Cloud,
        HighPressureSodium = YellowSpot,
        Halogen3200 = Incandescent,
        Halogen4000 = WhiteSpot,
        IncandescentLightBulb = Incandescent
    }

    public enum ContextPipelineType
    {
        Fpga,
        Software,
        Bypass
    }

    public enum TestPattern
    {
        Off,
        SolidColor,
        ColorBars,
        FadeGrayColorBars,
        WalkingOnes
    }
}
