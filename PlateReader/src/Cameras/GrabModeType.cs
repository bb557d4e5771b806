using System.Reflection;

// ReSharper disable once CheckNamespace
namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    [Obfuscation(Exclude = true)]
    public enum GrabModeType
    {
        /// <summary>
        /// On each image grab, the grabbing thread will update the camera settings with whatever has been queued
        /// </summary>
        Regular = 0,

        /// <summary>
        /// Simultaneous grab. will use the first available processing results
        /// </summary>
        Simul = 1,

        /// <summary>
        /// Colour applies mainly for the Rush Film Camera where we grab a
        /// duo image.
        /// </summary>
        Colour = 2,

        NumGrabModes = 3
    }
}
