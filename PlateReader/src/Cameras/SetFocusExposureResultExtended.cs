/*
 * Groups an exposure time and a gain with a SetFocusExposureResult in one struct whose public
 * fields are copied on assignment.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    using QualaZo.Common.Objects.PlateReader.Interface;

    using Lantedor.CameraExposureUtilities;
    using Lantedor.LicensePlateManagement.PlateReader.Configuration;


    internal struct SetFocusExposureResultExtended
    {
        public double ExposureTime;

        public double Gain;

        public SetFocusExposureResult SetFocusExposureResult;
    }
}
