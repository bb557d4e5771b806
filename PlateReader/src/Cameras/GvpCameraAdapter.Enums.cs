/*
 * Lists the Gvp channels as twelve consecutive values, three per connector across four connectors:
 * an LPR camera and a low- and high-resolution context camera.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    public enum GvpChannelType
    {
        Connector1LprCamera = 0,
        /// <summary>
        /// After the first, values are implicit, so Connector3LprCamera is 6 and
        /// Connector4ContextOrTireCameraHighResolution is 11.
        /// </summary>
        Connector1ContextCameraLowResolution,
        Connector1ContextCameraHighResolution,
        Connector2LprCamera,
        Connector2ContextOrTireCameraLowResolution,
        Connector2ContextOrTireCameraHighResolution,
        Connector3LprCamera,
        Connector3ContextOrTireCameraLowResolution,
        Connector3ContextOrTireCameraHighResolution,
        Connector4LprCamera,
        Connector4ContextOrTireCameraLowResolution,
        Connector4ContextOrTireCameraHighResolution,
    }
}
