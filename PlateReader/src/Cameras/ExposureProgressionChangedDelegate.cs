// ReSharper disable once CheckNamespace

namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    public delegate void ExposureProgressionChangedDelegate();
}
