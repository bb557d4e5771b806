using System;
using System.Collections.Generic;
using QualaZo.Common.Objects.PlateReader.Interface;
using EvoInterfaceControl;
using EvoInterfaceControl.LprControl;
using Lantedor.CameraExposureUtilities;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;

namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    internal class EvoLprChannelAdapter : EvoChannelAdapter
    {
        #region Fields
        private readonly ILprCameraChannel m_lprCameraChannel;
        #endregion

        #region Properties
        public override bool SupportsBuiltInAutoExposure { get { return false; } }
        #endregion

        #region Methods
        public EvoLprChannelAdapter(ILprCameraChannel lprCameraChannel) : base(lprCameraChannel, PixelFormatEnum.Mono8)
        {
            m_lprCameraChannel = lprCameraChannel;
        }

        public override void ChangeExposure(double exposureTime, double gain, double flashFraction, int exposureIndex)
        {
            // The illuminator as flash fraction.
            base.ChangeExposure(exposureTime, gain, flashFraction: 1, exposureIndex: exposureIndex);
        }

        public override void SetLighting(LightingType lighting)
        {
            // Do nothing.
        }
        #endregion


        #region LPR sequencer methods
        public override void SetExposureSequence(IReadOnlyList<ExposureTimeGainFlashTag> exposures, bool stopRepeatedCommands)
        {
            //Warning: In a sequence of exposures, we configure the illuminator to be always ON and the led to always be at max intensity. The 
            // Fraction can now be used as a binary variable to enable or disable the flash.
            m_lprCameraChannel.SetSequenceOfExposures(exposures, stopRepeatedCommands);
        }

        public override void SetRepeatedExposureUsingSequencer(int sequencerFrameIndex, int sequencerFrameCount, TimeSpan exposureTime, Gain gain, double flashFraction, int exposureIndex)
        {
            //Warning: flashFraction is ignored because we configure the illuminator to be always ON and the led to always be at max intensity

            m_lprCameraChannel.SetRepeatedManualExposureGainAndFlashUsingSequencer(sequencerFrameIndex, sequencerFrameCount, exposureTime, gain, flashFraction: 1, tag: exposureIndex);
        }
        #endregion

        #region Methods for auto exposure
        public override void StartBuiltInAutoExposure(AutoExposureSettings autoExposureSettings, CameraExposureSettings exposureSettings)
        {
            Log.LogError("Plate Reader", "Built-in auto exposure is not supported for LPR camera.");
        }
        #endregion
    }
}
