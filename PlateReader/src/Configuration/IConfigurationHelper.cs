using System.Collections.Generic;

using Lantedor.LicensePlateManagement.PlateReader.Cameras;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    /// <summary>
    /// Helper interface to get the right camera configurations based on the users
    /// camera settings and RequirePlateReflectivity setting.
    /// This interface let you get the right camerasettings and camera configurations
    /// for all users
    /// </summary>
    public interface IConfigurationHelper
    {
        /// <summary>
        /// If the camera settings is empty/or null, this function will return
        /// the most appropriate camera configuration line
        /// </summary>
        /// <param name="hardwareConfiguration"></param>
        /// <param name="lprPlateReflectivity"></param>
        /// <param name="cameraSetting">the camera setting that you would like to use, can be null or empty, this function will generate
        /// </param>
        /// <returns>The camera configuration options.</returns>
        Dictionary<string, string> GetCameraConfigOptions(IHardwareConfiguration hardwareConfiguration, string lprPlateReflectivity, CameraSetting cameraSetting);

        /// <summary>
        /// Gets the camera settings for the given plate reflectivity, hardware and user configuration.
        /// </summary>
        CameraSetting[] GetCameraSettings(string lprPlateReflectivity, IHardwareConfiguration hardwareConfiguration, UserConfiguration userConfiguration);
    }
}
