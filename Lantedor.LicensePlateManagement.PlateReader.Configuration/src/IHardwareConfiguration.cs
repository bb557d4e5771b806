namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    /// <summary>
    /// The unit's hardware description (<see cref="HardwareConfiguration"/>).
    /// </summary>
    public interface IHardwareConfiguration
    {
        SharpColor Color { get; set; }

        int GpsPort { get; set; }

        string HardwareName { get; }

        bool SingleCameraStack { get; }

        bool HasGps { get; }

        int IlluminatorWavelength { get; set; }

        IlluminatorModel IlluminatorModel { get; set; }

        IlluminatorType IlluminatorType { get; set; }

        string SerialNumber { get; set; }

        SharpCamera[] SharpCameras { get; set; }

        SharpIO SharpIO { get; set; }

        SharpType SharpType { get; set; }

        SensorType LprSensorType { get; }

        SensorType ContextSensorType { get; }

        bool UseSimulatedCameraImages { get; set; }

        int NumberOfStacks { get; }

        int NumberOfLprCamerasPerStack { get; }

        string Range { get; }

        CameraLens GetLens(CameraPurpose cameraPurpose);

        bool IsType(params SharpType[] types);

        string Serialize();

        bool IsIts();
    }
}
