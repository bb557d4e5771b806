/*
 * Decides for each exposure how processing is split between the frame grabber's hardware pipeline
 * and the software pipeline. OnSetExposure stores the part of the requested gain above the
 * grabber's maximum as extra software gain and raises GrabberConfigurationRequested with a bypass
 * flag, noise-removal settings and effective colour settings. The software-side getters later read
 * that stored extra gain, so OnSetExposure has to run before frames of a new exposure reach the
 * software pipeline. In automatic mode the colour values follow the gain in decibels along clamped
 * linear ramps between sensor-specific thresholds, and tags -3 and -1 switch parts of the
 * processing off.
 */
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl
{
    internal class PipelineConfigurator : ISoftwarePipelineConfigurationSource
    {
        /// <summary>
        /// Highest gain the grabber applies; anything above it becomes m_extraGain.
        /// </summary>
        private readonly Gain m_grabberMaxGain;

        private readonly SensorSpecificParameters m_sensorSpecificParameters;

        /// <summary>
        /// Extra software gain from the latest OnSetExposure; unit gain before the first call.
        /// </summary>
        private Gain m_extraGain = Gain.UnitGain;

        /// <summary>
        /// User settings; every effective colour object is a new one built from it.
        /// </summary>
        public ColorPipelineParameters ColorPipelineParameters { get; set; }

        /// <summary>
        /// Handed out as the same instance for ordinary tags, so later changes to it reach callers
        /// already holding it.
        /// </summary>
        public ContextFixedPatternNoiseRemovalParameters FixedPatternNoiseRemovalParameters { get; set; }

        public ContextPipelineType PipelineType { get; set; }

        public event GrabberConfigurationRequestedDelegate GrabberConfigurationRequested;

        public PipelineConfigurator(Gain grabberMaxGain, SensorSpecificParameters sensorSpecificParameters)
        {
            this.m_grabberMaxGain = grabberMaxGain;
            this.m_sensorSpecificParameters = sensorSpecificParameters;

            this.PipelineType = ContextPipelineType.Fpga;
            this.ColorPipelineParameters = new ColorPipelineParametersExtended();
            this.FixedPatternNoiseRemovalParameters = new ContextFixedPatternNoiseRemovalParameters();
        }

        public void OnSetExposure(ExposureSettings exposureSettings)
        {
            // Computed before the event is raised because the effective colour settings are built
            // with this new extra gain.
            this.m_extraGain = this.GetRequiredExtraGain(exposureSettings.ExposureAndGain.Gain);

            this.GrabberConfigurationRequested?.Invoke(exposureSettings, this.GetEffectiveGrabberPipelineBypass(exposureSettings.Tag), this.GetEffectiveFixedPatternNoiseRemovalParameters(exposureSettings.Tag), this.GetEffectiveColorPipelineParameters(exposureSettings, this.m_extraGain));
        }

        public ColorPipelineParametersExtended GetSoftwareColorPipelineParameters(IContextImageMetaData metaData)
        {
            // The frame's gain is its metadata gain plus the stored extra gain, and the automatic
            // values are computed from that sum.
            var gain = metaData.Gain + this.m_extraGain;
            return this.GetEffectiveColorPipelineParameters(new ExposureSettings(metaData.ExposureTime, gain, metaData.ExposureAndGainTag), this.m_extraGain);
        }

        /// <summary>
        /// Software processing runs only in Software mode, for tags other than -3 and for
        /// RawBayer8844 frames; everything else is passed through.
        /// </summary>
        public bool GetSoftwareCompleteBypass(IContextImageMetaData metaData)
        {
            if (this.PipelineType != ContextPipelineType.Software)
            {
                return true;
            }

            if (metaData.ExposureAndGainTag == -3)
            {
                return true;
            }

            if (metaData.PixelFormat != PixelFormatEnum.RawBayer8844)
            {
                return true;
            }

            return false;
        }

        public ContextFixedPatternNoiseRemovalParameters GetSoftwareFixedPatternNoiseRemovalParameters(IContextImageMetaData metaData)
        {
            return this.GetEffectiveFixedPatternNoiseRemovalParameters(metaData.ExposureAndGainTag);
        }

        /// <summary>
        /// Ramps from the non-flash fraction at low gain to half of it at high gain; FlashFraction
        /// 0.2 gives 0.8 down to 0.4.
        /// </summary>
        private double AutoChromaFactor(ExposureSettings exposureSettings)
        {
            var notFlashFraction = 1 - exposureSettings.FlashFraction;

            var gain = exposureSettings.ExposureAndGain.Gain;
            var chromaFactor = PipelineConfigurator.SmoothStepFunction(gain.Decibels, this.m_sensorSpecificParameters.ChromaFactorLowGainThreshold, notFlashFraction, this.m_sensorSpecificParameters.ChromaFactorHighGainThreshold, 0.5 * notFlashFraction);
            return chromaFactor;
        }

        private double AutoColorMatrixFullFactor(double gainDecibels)
        {
            var colorMatrixcolorCorrectionLowGainThreshold = this.m_sensorSpecificParameters.ColorMatrixLowGainThreshold;
            var colorMatrixcolorCorrectionHighGainThreshold = this.m_sensorSpecificParameters.ColorMatrixHighGainThreshold;
            var colorMatrixFullFactor = PipelineConfigurator.SmoothStepFunction(gainDecibels, colorMatrixcolorCorrectionLowGainThreshold, 1, colorMatrixcolorCorrectionHighGainThreshold, 0);
            return colorMatrixFullFactor;
        }

        private int AutoEnhancementNoiseThreshold(double gainDecibels)
        {
            var enhancementNoiseLowGainThreshold = this.m_sensorSpecificParameters.EnhancementNoiseLowGainThreshold;
            var enhancementNoiseHighGainThreshold = this.m_sensorSpecificParameters.EnhancementNoiseHighGainThreshold;
            // Ramps from 0 to 100; the int cast truncates, so 37.9 becomes 37.
            var enhancementNoiseThreshold = (int)PipelineConfigurator.SmoothStepFunction(gainDecibels, enhancementNoiseLowGainThreshold, 0, enhancementNoiseHighGainThreshold, 100);
            return enhancementNoiseThreshold;
        }

        private double AutoGamma(double gainDecibels)
        {
            var gammaLowGainThreshold = this.m_sensorSpecificParameters.GammaLowGainThreshold;
            var gammaHighGainThreshold = this.m_sensorSpecificParameters.GammaHighGainThreshold;
            var gamma = PipelineConfigurator.SmoothStepFunction(gainDecibels, gammaLowGainThreshold, 0.5, gammaHighGainThreshold, 0.7);
            return gamma;
        }

        private double AutoRawSmoothingStrength(double gainDecibels)
        {
            var rawSmoothingLowGainThreshold = this.m_sensorSpecificParameters.RawSmoothingLowGainThreshold;
            var rawSmoothingHighGainThreshold = this.m_sensorSpecificParameters.RawSmoothingHighGainThreshold;
            var rawSmoothingStrength = PipelineConfigurator.SmoothStepFunction(gainDecibels, rawSmoothingLowGainThreshold, 0, rawSmoothingHighGainThreshold, 1);
            return rawSmoothingStrength;
        }

        /// <summary>
        /// Linear interpolation between the low and high points, held constant outside them; the
        /// division is reached only when low &lt; gain &lt; high, so equal thresholds cannot divide
        /// by zero. With thresholds 10 and 30 dB, AutoGamma at 20 dB gives 0.5 + 0.2 * 10 / 20 =
        /// 0.6.
        /// </summary>
        private static double SmoothStepFunction(double gainDecibels, double gainDecibelsLow, double outputValueForLowGain, double gainDecibelsHigh, double outputValueForHighGain)
        {
            if (gainDecibels <= gainDecibelsLow)
            {
                return outputValueForLowGain;
            }

            if (gainDecibels >= gainDecibelsHigh)
            {
                return outputValueForHighGain;
            }

            return outputValueForLowGain + ((outputValueForHighGain - outputValueForLowGain) * (gainDecibels - gainDecibelsLow) / (gainDecibelsHigh - gainDecibelsLow));
        }

        private ColorPipelineParametersExtended GetEffectiveColorPipelineParameters(ExposureSettings exposureSettings, Gain extraGain)
        {
            var colorPipelineParameters = this.ColorPipelineParameters;
            var effective = new ColorPipelineParametersExtended(colorPipelineParameters, extraGain);

            // Only the effective copy changes: it is marked non-automatic and receives five
            // gain-dependent values, while the rest come from the user's settings.
            if (colorPipelineParameters.IsAutomatic)
            {
                effective.IsAutomatic = false;

                var gainDecibels = exposureSettings.ExposureAndGain.Gain.Decibels;
                effective.Gamma = this.AutoGamma(gainDecibels);
                effective.ChromaFactor = this.AutoChromaFactor(exposureSettings);
                effective.ColorMatrixFullFactor = this.AutoColorMatrixFullFactor(gainDecibels);
                effective.RawSmoothingStrength = this.AutoRawSmoothingStrength(gainDecibels);
                effective.EnhancementNoiseThreshold = this.AutoEnhancementNoiseThreshold(gainDecibels);
            }

            return effective;
        }

        private ContextFixedPatternNoiseRemovalParameters GetEffectiveFixedPatternNoiseRemovalParameters(int tag)
        {
            // A fresh object with offset correction off; UseCompressedOffsets keeps its default of
            // true.
            if (tag == -3 || tag == -1)
            {
                return new ContextFixedPatternNoiseRemovalParameters { EnableOffsetCorrection = false };
            }

            return this.FixedPatternNoiseRemovalParameters;
        }

        private bool GetEffectiveGrabberPipelineBypass(int tag)
        {
            // The grabber pipeline runs only in Fpga mode and for tags other than -3, so for any
            // frame at most one of the grabber and software pipelines is active.
            if (this.PipelineType != ContextPipelineType.Fpga)
            {
                return true;
            }

            if (tag == -3)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Full gain at or below the grabber maximum needs no extra gain; above it, the excess over
        /// the maximum is returned.
        /// </summary>
        private Gain GetRequiredExtraGain(Gain fullGain)
        {
            // The rest of the gain has to be applied in software
            return fullGain <= this.m_grabberMaxGain ? Gain.UnitGain : fullGain - this.m_grabberMaxGain;
        }

        public delegate void GrabberConfigurationRequestedDelegate(ExposureSettings exposureSettings, bool bypass, ContextFixedPatternNoiseRemovalParameters fixedPatternNoiseRemovalParameters, ColorPipelineParametersExtended colorPipelineParameters);

        public delegate void SoftwarePipelineConfigurationRequestedDelegate(ContextFixedPatternNoiseRemovalParameters fixedPatternNoiseRemovalParameters, ColorPipelineParameters colorPipelineParameters);
    }
}
