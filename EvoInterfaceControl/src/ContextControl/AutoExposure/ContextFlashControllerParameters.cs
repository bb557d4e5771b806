/*
 * Holds the thresholds and step settings read by ContextFlashController.Reset. The default
 * constructor fills in working values, and the copy constructor copies each property from another
 * instance.
 */
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl.AutoExposure
{
    public class ContextFlashControllerParameters
    {
        public int FrameCountBeforeChangingFlash { get; set; }
        public Gain GainUnderWhichWeDecreaseFlashDuration { get; set; }
        public Gain GainOverWhichWeIncreaseFlashDuration { get; set; }
        public double RelativeMinFraction { get; set; }
        public int StepCountForFullFlash { get; set; }

        public ContextFlashControllerParameters()
        {
            FrameCountBeforeChangingFlash = 10;
            // The 15.6 to 18 dB gap is the hysteresis band: gains inside it change nothing.
            GainUnderWhichWeDecreaseFlashDuration = Gain.FromDecibels(15.6);
            GainOverWhichWeIncreaseFlashDuration = Gain.FromDecibels(18);
            // Together with the 60 steps, this gives a per-step flash factor of about 1.148.
            RelativeMinFraction = 0.00025;
            StepCountForFullFlash = 60;
        }

        public ContextFlashControllerParameters(ContextFlashControllerParameters parameters)
        {
            FrameCountBeforeChangingFlash = parameters.FrameCountBeforeChangingFlash;
            GainUnderWhichWeDecreaseFlashDuration = parameters.GainUnderWhichWeDecreaseFlashDuration;
            GainOverWhichWeIncreaseFlashDuration = parameters.GainOverWhichWeIncreaseFlashDuration;
            RelativeMinFraction = parameters.RelativeMinFraction;
            StepCountForFullFlash = parameters.StepCountForFullFlash;
        }
    }
}
