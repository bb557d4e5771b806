// The values Hardware.config holds (persisted by name).
namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    public enum SharpType
    {
        None,
        Undefined,
        SharpV,
        VScan,
        QuaneVik,
        QualaZoEVO,
        SharpResultsDatabase
    }

    public enum SharpColor
    {
        None
    }

    public enum SensorType
    {
        None,
        Unknown,
        NotFound,
        OFF,
        Normal,
        NearInfrared,
        XS,
        Ar0134,
        Ar0135Color
    }

    public enum CameraLens
    {
        UnknownLens,
        ComputarAG4Z1214KCSMPIR,
        ComputarAG4Z2812KCSMPIR,
        ComputarAG6Z8516KCSMP,
        ComputarAG6Z8516KCSMPwithComputar1p5X,
        KawadenKVM2812NPIR,
        KawadenKVM2812NPIRwithComputar1p5X
    }

    public enum CameraPurpose
    {
        Unknown,
        Lpr,
        Context
    }

    public enum IlluminatorType
    {
        StandardRange,
        LongRange
    }

    public enum IlluminatorModel
    {
        Hp,
        HallSensitive
    }
}
