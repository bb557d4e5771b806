namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    using System.Collections.Generic;

    using QualaZo.Common.Objects.PlateReader.Interface;

    using Lantedor.CameraExposureUtilities;
    using Lantedor.LicensePlateManagement.PlateReader.Configuration;

    /// <summary>
    /// This interface can be inherited from to create new camera implementations
    /// Exposes low-level live-image receive and access to the module through some basic commands
    /// </summary>
    public interface ICameraChannelAdapter : System.IDisposable
    {
        /// <summary>
        /// Fires whenever a new image is received
        /// </summary>
        event System.Action<RawImage> OnNewImageReceived;

        /// <summary>
        /// Get the sensor width in pixel.
        /// </summary>
        int Width { get; }

        /// <summary>
        /// Get the sensor height in pixel.
        /// </summary>
        int Height { get; }

        /// <summary>
        /// Defines if the exposure module supports built-in AutoExposure feature
        /// </summary>
        bool SupportsBuiltInAutoExposure { get; }

        /// <summary>
        /// Gets the supported exposure features of the camera.
        /// </summary>
        ExposureCapabilities ExposureCapabilities { get; }

        /// <summary>
        /// This method will change the exposure and the gain to provided values
        /// This command will stop the normal progression of frames
        /// To resume it again, call SetNormalExposure()
        ///
        /// The user is responsible to make sure that the exposure time is in the
        /// [ExposureCapabilities.MinimumExposure;ExposureCapabilities.MaximumExposure] range
        /// </summary>
        /// <param name="exposureTime">The exposure time to be applied</param>
        /// <param name="gain">The gain to be applied</param>
        /// <param name="flashFraction">The fraction of the flash</param>
        /// <param name="exposureIndex">The index of the exposure</param>
        void ChangeExposure(double exposureTime, double gain, double flashFraction, int exposureIndex);

        void SetExposureSequence(IReadOnlyList<ExposureTimeGainFlashTag> exposures, bool stopRepeatedCommands);

        void SetRepeatedExposureUsingSequencer(int sequencerFrameIndex, int sequencerFrameCount, System.TimeSpan exposureTime, Gain gain, double flashFraction, int exposureIndex);

        /// <summary>
        /// Drive the iris motor using an absolute value. 0.0 equals a closed iris while 1.0 equals an open iris. Note some cameras can't control
        /// the iris precisely and will only close it or only open it. Make sure to check the camera specs to verify it's ability control the
        /// iris precisely.
        /// </summary>
        void MoveIrisAbsoluteFraction(double absoluteFraction);

        /// <summary>
        /// Drive the iris motor using a relative movement. With 0.0 nothing will happen and with 1.0 will fully open the iris.
        /// Negative values will close the irises by the same amount. Note that some cameras can't control the
        /// iris precisely and will only close it or only open it. Make sure to check the camera specs to verify it's ability control the iris
        /// precisely.
        /// </summary>
        void MoveIrisRelativeFraction(double relativeFraction);

        void StartBuiltInAutoExposure(AutoExposureSettings autoExposureSettings, CameraExposureSettings exposureSettings);

        /// <summary>
        /// Control the camera lighting type (ie. Visible and NearIR)
        /// </summary>
        void SetLighting(LightingType lighting);
    }
}
