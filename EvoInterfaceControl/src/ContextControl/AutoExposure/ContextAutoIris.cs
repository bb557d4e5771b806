/*
 * Decides a multiplicative change to the iris opening from the next planned exposure and gain. The
 * iris closes when the exposure would fall below a threshold and opens when the gain would rise
 * above one; otherwise the result is 1. Both thresholds come from the parameters passed to Reset,
 * so Reset must run before ComputeIrisRelativeFraction. The clamp helpers keep current fraction ×
 * result within [irisMinFraction, 1].
 */
using System;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl.AutoExposure
{
    internal class ContextAutoIris : IContextAutoIris
    {
        /// <summary>
        /// Smallest absolute iris fraction allowed, used by ClampClose.
        /// </summary>
        private readonly double m_irisMinFraction;
        private AutoIrisParameters m_parameters;

        public ContextAutoIris(double irisMinFraction)
        {
            m_irisMinFraction = irisMinFraction;
        }

        public double ComputeIrisRelativeFraction(ExposureAndGain nextPlannedExposureAndGain, double currentIrisFraction)
        {
            double relativeIrisFractionToTargetIntensity;
            // Close the iris when the exposure gets shorter than the threshold,
            // open it when the gain gets higher than the threshold.
            if (nextPlannedExposureAndGain.ExposureTime < m_parameters.ExposureTimeUnderWhichWeCloseIris)
            {
                // Exposure 2 ms with a 4 ms threshold gives 0.5; after dividing by 1.02 it is
                // about 0.490.
                relativeIrisFractionToTargetIntensity =
                        TimeSpanUtilities.DivideBy(nextPlannedExposureAndGain.ExposureTime, m_parameters.ExposureTimeUnderWhichWeCloseIris);

                // Close the iris a bit more than needed to prevent the gain from going up.

                relativeIrisFractionToTargetIntensity /= 1.02;
                relativeIrisFractionToTargetIntensity = ClampClose(relativeIrisFractionToTargetIntensity, currentIrisFraction);
            }
            else if (nextPlannedExposureAndGain.Gain > m_parameters.GainOverWhichWeOpenIris)
            {
                // Open the iris a bit more than needed.
                double openFactor = 1.02;
                // A gain factor of 8 against a threshold of 4 gives 1.02 × 2 = 2.04. Since the
                // gain exceeds the threshold, the result is always above 1, as ClampOpen requires.
                relativeIrisFractionToTargetIntensity = openFactor * nextPlannedExposureAndGain.Gain.ScaleFactor / m_parameters.GainOverWhichWeOpenIris.ScaleFactor;

                relativeIrisFractionToTargetIntensity = ClampOpen(relativeIrisFractionToTargetIntensity, currentIrisFraction);
            }
            else
            {
                // In the range, no change necessary
                relativeIrisFractionToTargetIntensity = 1.0;
            }
            return relativeIrisFractionToTargetIntensity;
        }

        public void Reset(AutoIrisParameters parameters)
        {
            m_parameters = parameters;
        }

        /// <summary>
        /// At current position 0.25, the largest allowed multiplier is 4, which brings the iris to
        /// fully open. An iris already at or past 1 gets 1, meaning no change.
        /// </summary>
        private static double ClampOpen(double irisRelativeFraction, double currentIrisPosition)
        {
            // The caller's open branch only produces values of at least 1.02, so this guards that
            // precondition.
            if (irisRelativeFraction < 1.0)
                throw new ArgumentOutOfRangeException("irisRelativeFraction");
            if (currentIrisPosition >= 1.0)
                return 1;

            var maxIris = 1 / currentIrisPosition;

            if (irisRelativeFraction > maxIris)
                return maxIris;
            else
                return irisRelativeFraction;
        }

        /// <summary>
        /// With a minimum of 0.1 and a current position of 0.5, the multiplier is not allowed below
        /// 0.2. An iris already at or below the minimum gets 1.
        /// </summary>
        private double ClampClose(double irisRelativeFraction, double currentIrisPosition)
        {
            // The close branch divides a ratio below 1 by 1.02, so its value never exceeds 1.
            if (irisRelativeFraction > 1.0)
                throw new ArgumentOutOfRangeException("irisRelativeFraction");
            if (currentIrisPosition <= m_irisMinFraction)
                return 1;

            var minIris = m_irisMinFraction / currentIrisPosition;
            if (irisRelativeFraction < minIris)
                return minIris;
            else
                return irisRelativeFraction;
        }
    }
}
