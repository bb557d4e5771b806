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
        WhiteSpot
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
