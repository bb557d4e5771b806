namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure
{
    /// <summary>
    /// What an auto exposure keeps between runs (GetState), handed back to AutoExposureFactory when
    /// the auto exposure of a camera is created again.
    /// </summary>
    public interface IAutoExposureState
    {
    }
}
