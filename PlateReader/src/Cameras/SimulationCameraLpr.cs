/*
 * Presents the simulation imager's LPR stream as a camera channel adapter, wired to the imager's
 * LPR-side event, exposure index and iris methods. Images are relayed from the imager's event,
 * subscribed in the constructor and removed in Dispose, to OnNewImageReceived.
 */
using System;
using QualaZo.Common.Objects.PlateReader.Interface;
using EvoInterfaceControl.LprControl;
using Lantedor.CameraExposureUtilities;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Imagers;

namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    /// <summary>
    /// Emulate the LPR camera using the simulation imager.
    /// </summary>
    [Obsolete("Legacy camera")]
    internal class SimulationCameraLpr : ICameraChannelAdapter
    {
        private readonly SimulationCamerasImager m_imager;

        /// <summary>
        /// Same fixed limits as the simulated context camera, rebuilt on each read: exposure 0.01
        /// to 0.6, gain 0 to 30.
        /// </summary>
        public ExposureCapabilities ExposureCapabilities => new ExposureCapabilities(minExposureCapability: 0.01, maxExposureCapability: 0.6, minGainCapability: 0, maxGainCapability: 30);
        /// <summary>
        /// The size is taken from the imager's LPR image size at each access.
        /// </summary>
        public int Height => m_imager.LprImageSize.Height;
        public bool SupportsBuiltInAutoExposure => false;
        public int Width => m_imager.LprImageSize.Width;

        public event Action<RawImage> OnNewImageReceived;


        public SimulationCameraLpr(SimulationCamerasImager imager)
        {
            m_imager = imager;

            imager.NewImageHandlerLpr += CallNewImageHandler;
        }


        public void Dispose()
        {
            m_imager.NewImageHandlerLpr -= CallNewImageHandler;
        }

        /// <summary>
        /// The simulated exposure is picked by index alone; exposure time, gain and flash fraction
        /// have no effect.
        /// </summary>
        public void ChangeExposure(double exposureTime, double gain, double flashFraction, int exposureIndex)
        {
            m_imager.SetExposureIndexLpr(exposureIndex);
        }

        public void SetExposureSequence(System.Collections.Generic.IReadOnlyList<ExposureTimeGainFlashTag> exposures, bool stopRepeatedCommands)
        {
            throw new NotImplementedException("Changing exposure using sequencer is not implemented on the simulated LPR camera.");
        }

        public void SetRepeatedExposureUsingSequencer(int sequencerFrameIndex, int sequencerFrameCount, TimeSpan exposureTime, Gain gain, double flashFraction, int exposureIndex)
        {
            throw new NotImplementedException("Changing exposure using sequencer is not implemented on the simulated LPR camera.");
        }

        public void MoveIrisAbsoluteFraction(double absoluteFraction)
        {
            // Unused.
        }

        /// <summary>
        /// Relative iris moves go to the imager's LPR iris.
        /// </summary>
        public void MoveIrisRelativeFraction(double relativeFraction)
        {
            m_imager.MoveIrisLpr(relativeFraction);
        }

        public void SetLighting(LightingType lighting)
        {
            // Does nothing.
        }

        /// <summary>
        /// In line with SupportsBuiltInAutoExposure being false, a start request is logged as an
        /// error rather than thrown.
        /// </summary>
        public void StartBuiltInAutoExposure(AutoExposureSettings autoExposureSettings, CameraExposureSettings exposureSettings)
        {
            Log.LogError("Plate Reader", "Built-in auto exposure is not supported for LPR camera.");
        }

        /// <summary>
        /// The null-conditional invoke drops images when nothing is subscribed.
        /// </summary>
        private void CallNewImageHandler(RawImage image)
        {
            OnNewImageReceived?.Invoke(image);
        }
    }
}
