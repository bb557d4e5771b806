/*
 * Declares the callback for a request to restart auto exposure, carrying both kinds of settings
 * and the exposure and gain pairs.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    using System.Collections.Generic;

    using Lantedor.CameraExposureUtilities;
    using Lantedor.LicensePlateManagement.PlateReader.Configuration;

    public delegate void AutoExposureRestartRequestedDelegate(AutoExposureSettings autoExposureSettings, CameraExposureSettings exposureSettings, IList<ExposureAndGain> exposureAndGains);
}
