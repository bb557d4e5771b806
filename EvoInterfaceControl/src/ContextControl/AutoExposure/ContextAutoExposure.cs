using System;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl.AutoExposure
{
    /// <summary>
    /// Walks the context camera's exposure/gain levels (ExposureLevelsBuilder) from image to image:
    /// a subclass tells the relative exposure change an image calls for, the base picks the level
    /// closest to it, lets the flash and iris controllers follow, and requests the new exposure
    /// with a new tag. Images still taken with an older request (other tag) are skipped.
    /// </summary>
    internal abstract class ContextAutoExposure : IContextAutoExposure
    {
        private readonly IContextAutoIris m_autoIris;
        private readonly IContextFlashController m_flashController;
        private ExposureAndGain[] m_levels;
        private int m_levelIndex;
        private int m_requestedTag;
        private double m_flashRelativeDuration;

        public event NewExposureRequestedDelegate NewExposureRequested;

        public ILog VerboseLog { protected get; set; }

        protected ContextAutoExposureParameters Parameters { get; private set; }

        protected SensorSpecificParameters SensorSpecificParameters { get; }

        protected ContextAutoExposure(double irisMinFraction, SensorSpecificParameters sensorSpecificParameters)
        {
            SensorSpecificParameters = sensorSpecificParameters;
            m_autoIris = new ContextAutoIris(irisMinFraction);
            m_flashController = new ContextFlashController();
        }

        /// <summary>The exposure requested last.</summary>
        public ExposureAndGain CurrentExposure => m_levels[m_levelIndex];

        public void Start(ContextAutoExposureParameters parameters)
        {
            Parameters = ParametersTweaker.MakeAutoIrisParametersCompatibleWithAutoExposureParameters(parameters);
            m_levels = ExposureLevelsBuilder.Build(
                new ExposureAndGain(Parameters.MinExposureTime, Gain.FromDecibels(Parameters.MinGainDecibels)),
                new ExposureAndGain(Parameters.MaxExposureTime, Gain.FromDecibels(Parameters.MaxGainDecibels)),
                Parameters.ExposureStepFactor);
            m_autoIris.Reset(Parameters.AutoIrisParameters);
            m_flashController.Reset(Parameters.FlashControllerParameters);
            m_flashRelativeDuration = 0.0;
            m_levelIndex = m_levels.Length / 2;
            RequestExposure(null);
        }

        public void SetNextExposure(IContextImageMetaData metaData)
        {
            if (Parameters == null || metaData.ExposureAndGainTag != m_requestedTag)
            {
                return;
            }

            if (Parameters.UseFlash)
            {
                m_flashRelativeDuration = m_flashController.ComputeFlashRelativeDuration(CurrentExposure.Gain);
            }

            double relativeChange = ComputeExposureRequestedRelativeChange(metaData, m_flashRelativeDuration);
            m_levelIndex = ClosestLevel(Intensity(CurrentExposure) * relativeChange);

            IrisCommand irisCommand = null;
            if (Parameters.UseAutoIris)
            {
                double irisRelativeFraction = m_autoIris.ComputeIrisRelativeFraction(CurrentExposure, metaData.IrisPosition);
                if (Math.Abs(irisRelativeFraction - 1.0) > 1e-6)
                {
                    irisCommand = new IrisCommand(IrisCommandType.MoveRelativeFraction, irisRelativeFraction);
                }
            }

            VerboseLog?.LogPerformance(Log.LogSource, $"[ContextAutoExposure] mean luma {metaData.CorrectedMeanLuma:F1}, change {relativeChange:F3}, next {CurrentExposure}");
            RequestExposure(irisCommand);
        }

        protected abstract double ComputeExposureRequestedRelativeChange(IContextImageMetaData metadata, double flashRelativeDuration);

        private void RequestExposure(IrisCommand irisCommand)
        {
            // Tags 1..0x3FFF; the negative ones are kept for calibration and manual images.
            m_requestedTag = m_requestedTag % 0x3FFF + 1;
            var exposure = CurrentExposure;
            var settings = new ExposureSettings(exposure.ExposureTime, exposure.Gain, m_requestedTag)
            {
                FlashFraction = m_flashRelativeDuration,
                IrisCommand = irisCommand
            };
            NewExposureRequested?.Invoke(settings);
        }

        private int ClosestLevel(double intensity)
        {
            int best = 0;
            double bestDistance = double.MaxValue;
            for (int i = 0; i < m_levels.Length; i++)
            {
                double distance = Math.Abs(Math.Log(Intensity(m_levels[i]) / intensity));
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            return best;
        }

        private static double Intensity(ExposureAndGain exposureAndGain)
        {
            return exposureAndGain.ExposureTime.Ticks * exposureAndGain.Gain.ScaleFactor;
        }
    }
}
