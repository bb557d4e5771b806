// ReSharper disable once CheckNamespace
namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    /// <summary>
    /// Enumeration of the different camera adapters.
    /// This file should not be renamed
    /// </summary>
    public enum CameraType
    {
        Basler1394 = 3,

        Gvp = 4,

        SimulatorHd = 5,

        SimulatorSd = 6,

        PointgreyFireflyMv = 7,

        PointgreyFlea2 = 8,

        SimulatorExposureHd = 9,

        SimulatorExposureSd = 10,

        Activesilicon = 11,

        QuaneVikLpr = 12,

        QuaneVikContext = 13
    }
}
