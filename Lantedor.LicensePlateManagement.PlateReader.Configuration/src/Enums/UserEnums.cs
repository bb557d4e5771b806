// The values User.config holds (persisted by name).
namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    public enum ExposureMode
    {
        Default,
        Auto,
        Manual,
        Custom,
        Fixed,
        FixedShutter,
        HdrNoFlash,
        ReflectiveAndNonReflective
    }

    public enum LightingType
    {
        Off,
        Sun,
        Dl,
        DlInverse,
        Fluorescent,
        Halogen3200,
        Halogen4000,
        HighPressureSodium,
        IncandescentLightBulb
    }

    public enum CameraOrientation
    {
        Unknown,
        LeftOriented,
        Straight,
        RightOriented
    }

    public enum PowerLineFrequency
    {
        AC60,
        AC50
    }

    public enum ReadingMode
    {
        Single,
        Conditional,
        Verification,
        OcrOnly,
        Patroller
    }

    public enum RtspEncodingType
    {
        H264,
        Mjpeg
    }

    public enum NetworkType
    {
        None,
        DHCP,
        Static
    }

    public enum TimeSyncMode
    {
        Disabled,
        Auto,
        Manual,
        NtpServer,
        UseLprMaster,
        FromGps,
        FromNtp,
        Realtime,
        Demo
    }

    public enum CertificateType
    {
        SelfSigned,
        Generated,
        CertificateAuthority,
        Intermediate,
        Driver,
        CloudUpdate,
        FileTransfer
    }

    public enum ExtensionType
    {
        None,
        Patroller,
        SecurityCenter,
        FTP,
        HTTP,
        SmartFusion,
        LpmProtocol,
        UploadToCloud
    }
}
