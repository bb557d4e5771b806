/*
 * Presents the simulation imager's context stream as a camera channel adapter. It subscribes to
 * the imager's context image event when built, republishes each image through OnNewImageReceived,
 * and unsubscribes in Dispose. Exposure is driven by index only and the iris by relative moves,
 * both forwarded to the imager's context-side methods.
 */
using System;
using QualaZo.Common.Objects.PlateReader.Interface;
using EvoInterfaceControl.ContextControl;
using EvoInterfaceControl.ContextControl.AutoExposure;
using Lantedor.CameraExposureUtilities;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Imagers;

namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    /// <summary>
    /// Emulate the Context camera using the simulation imager.
    /// </summary>
    [Obsolete("Legacy camera")]
    internal class SimulationCameraContext : ICameraChannelAdapter
    {
        private readonly SimulationCamerasImager m_imager;
        /// <summary>
        /// Fixed capability limits, rebuilt on each read: exposure 0.01 to 0.6 and gain 0 to 30.
        /// </summary>
        public ExposureCapabilities ExposureCapabilities => new ExposureCapabilities(minExposureCapability: 0.01, maxExposureCapability: 0.6, minGainCapability: 0, maxGainCapability: 30);
        /// <summary>
        /// Width and Height are read from the imager at each access, so they follow its current
        /// context image size.
        /// </summary>
        public int Height => m_imager.ContextImageSize.Height;

        public bool SupportsBuiltInAutoExposure => true;
        public int Width => m_imager.ContextImageSize.Width;

        public event Action<RawImage> OnNewImageReceived;


        public SimulationCameraContext(SimulationCamerasImager imager)
        {
            m_imager = imager;
            imager.NewImageHandlerContext += CallNewImageHandler;
        }

        public void Dispose()
        {
            m_imager.NewImageHandlerContext -= CallNewImageHandler;
        }

        /// <summary>
        /// Only the index selects the simulated exposure; exposure time, gain and flash fraction
        /// are ignored.
        /// </summary>
        public void ChangeExposure(double exposureTime, double gain, double flashFraction, int exposureIndex)
        {
            m_imager.SetExposureIndexContext(exposureIndex);
        }

        public void SetExposureSequence(System.Collections.Generic.IReadOnlyList<ExposureTimeGainFlashTag> exposures, bool stopRepeatedCommands)
        {
            throw new NotImplementedException("Changing exposure using sequencer is not implemented on the Context camera.");
        }

        public void SetRepeatedExposureUsingSequencer(int sequencerFrameIndex, int sequencerFrameCount, TimeSpan exposureTime, Gain gain, double flashFraction, int exposureIndex)
        {
            throw new NotImplementedException("Changing exposure using sequencer is not implemented on the Context camera.");
        }

        public void MoveIrisAbsoluteFraction(double absoluteFraction)
        {
            // Unused.
        }

        public void MoveIrisRelativeFraction(double relativeFraction)
        {
            // Relative iris moves go to the imager's context iris.
            m_imager.MoveIrisContext(relativeFraction);
        }

        public void SetLighting(LightingType lighting)
        {
            // Does nothing.
        }

        public void StartBuiltInAutoExposure(AutoExposureSettings autoExposureSettings, CameraExposureSettings exposureSettings)
        {
            // Not implemented.
        }

        /// <summary>
        /// An image that arrives with no subscriber is dropped by the null-conditional invoke.
        /// </summary>
        private void CallNewImageHandler(RawImage image)
        {
            OnNewImageReceived?.Invoke(image);
        }
    }
}
