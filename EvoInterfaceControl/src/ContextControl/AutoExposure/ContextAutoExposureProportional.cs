/*
 * Computes the relative exposure change to request for each frame from the frame's mean luma and
 * the current flash duration. GetRelativeChangeForFullCorrection turns luma into the ratio that
 * would reach the target at once, clamped to 0.02 to 50. While the stability counter reports that
 * the scene is settling after a flash change, that full ratio is returned as is and the
 * accumulator is cleared. Otherwise the ratio is smoothed in the log domain by a shared
 * accumulator and then capped, with a dead band that returns 1 for small corrections.
 */
using System;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl.AutoExposure
{
    internal class ContextAutoExposureProportional : ContextAutoExposure
    {
        /// <summary>
        /// Fed every frame with whether the flash duration moved, and queried with a window of 15.
        /// </summary>
        private readonly ParametersStabilityLatencyCounter m_flashReactionStabilityCounter;
        /// <summary>
        /// Filtered correction kept as a natural log, so its sign gives the current direction; it
        /// persists across frames and is cleared on a stabilizing frame or when the direction
        /// flips.
        /// </summary>
        private double m_exposureStepAccumulator;
        /// <summary>
        /// Starts at 0, so the first frame with any flash counts as a change.
        /// </summary>
        private double m_previousFlashRelativeDuration;

        internal ContextAutoExposureProportional(double irisMinFraction, SensorSpecificParameters sensorSpecificParameters) 
            : base(irisMinFraction, sensorSpecificParameters)
        {
            m_flashReactionStabilityCounter = new ParametersStabilityLatencyCounter();
        }

        protected override double ComputeExposureRequestedRelativeChange(IContextImageMetaData metadata, double flashRelativeDuration)
        {
            // A tolerance of 0.0001 keeps floating-point jitter from counting as a flash change.
            var flashRelativeDurationChanged = Math.Abs(flashRelativeDuration - m_previousFlashRelativeDuration) > 0.0001;
            var stabilityStabilizing = m_flashReactionStabilityCounter.ImageIsReceived(flashRelativeDurationChanged, 15);

            // Stored after the counter call so that the next frame compares against this frame's
            // value.
            m_previousFlashRelativeDuration = flashRelativeDuration;

            var relativeChangeForFullCorrection = GetRelativeChangeForFullCorrection(metadata);

            if (stabilityStabilizing)
            {
                // Clearing here makes filtering restart from no correction once the settling
                // period ends.
                m_exposureStepAccumulator = 0;
                return relativeChangeForFullCorrection;
            }

            var filteredExposureChange = GetFilteredExposureChange(relativeChangeForFullCorrection);
            var limitedExposureChange = GetLimitedExposureChange(filteredExposureChange);

            return limitedExposureChange;
        }

        private double GetFilteredExposureChange(double relativeChangeForFullCorrection)
        {
            // The log makes brightening and darkening symmetric: ratios 2 and 0.5 give +0.693 and
            // -0.693. The input is clamped to at least 0.02, so the log is always finite.
            var logarithmOfRelativeChange = Math.Log(relativeChangeForFullCorrection);

            if (relativeChangeForFullCorrection > Parameters.RelativeChangeThatCausesImmediateLargeIncrease ||
                relativeChangeForFullCorrection < Parameters.RelativeChangeThatCausesImmediateLargeDecrease)
            {
                // Very large correction.
                // Instantly use the fullstep correction (no filters applied)
                m_exposureStepAccumulator = logarithmOfRelativeChange;
            }
            else
            {
                // A log of 0 gives direction 0. A nonzero accumulator is then cleared, the
                // addition adds 0, and the result is exp(0) = 1, meaning no change.
                var direction = Math.Sign(logarithmOfRelativeChange);
                if (direction != Math.Sign(m_exposureStepAccumulator))
                    m_exposureStepAccumulator = 0;

                // Integral step: with a factor of 0.25 and a ratio of 2 (log 0.693), the
                // accumulator goes 0.173, 0.347, 0.520, 0.693 over successive frames. The check
                // below stops it from passing the full correction.
                m_exposureStepAccumulator += Parameters.KFactorIntegral * logarithmOfRelativeChange;

                // m_exposureStepAccumulator of same sign as relativeChange or equal to relativeChange.
                if (direction * m_exposureStepAccumulator > direction * logarithmOfRelativeChange)
                    m_exposureStepAccumulator = logarithmOfRelativeChange;
            }

            // Back from log to a multiplicative factor, for example exp(0.347) ≈ 1.41.
            var filteredExposureChange = Math.Exp(m_exposureStepAccumulator);
            return filteredExposureChange;
        }

        /// <summary>
        /// Caps the factor to the range [1/ExposureStepFactorLimit, ExposureStepFactorLimit] and
        /// zeroes out steps smaller than ExposureStepFactor. With a limit of 2 and a step factor of
        /// 1.05, an input of 3 becomes 2, 0.4 becomes 0.5, and 1.03 or 0.97 become 1.
        /// </summary>
        private double GetLimitedExposureChange(double filteredExposureChangeForFullCorrection)
        {
            double limitedExposureChangeForFullCorrection;

            if (filteredExposureChangeForFullCorrection >= 1.0)
            {
                limitedExposureChangeForFullCorrection = Math.Min(Parameters.ExposureStepFactorLimit, filteredExposureChangeForFullCorrection);
                if (limitedExposureChangeForFullCorrection < Parameters.ExposureStepFactor)
                {
                    // Do no step at all. This prevents endless hunting.
                    limitedExposureChangeForFullCorrection = 1;
                }
            }
            else
            {
                // The lower bound is the reciprocal of the upper one, so increases and decreases
                // are limited symmetrically.
                var minFactor = 1.0 / Parameters.ExposureStepFactorLimit;
                limitedExposureChangeForFullCorrection = Math.Max(minFactor, filteredExposureChangeForFullCorrection);

                if (limitedExposureChangeForFullCorrection > 1 / Parameters.ExposureStepFactor)
                {
                    // Do no step at all. This prevents endless hunting.
                    limitedExposureChangeForFullCorrection = 1.0;
                }
            }
            
            return limitedExposureChangeForFullCorrection;
        }

        /// <summary>
        /// Ratio = (target − black) / (mean − black), so the black level does not scale. With black
        /// 165, target 565 and mean 365, the ratio is 400 / 200 = 2, which doubles the exposure.
        /// </summary>
        private double GetRelativeChangeForFullCorrection(IContextImageMetaData metadata)
        {
            var offsetLuma = SensorSpecificParameters.BlackOffset;

            double relativeChangeForFullCorrection;
            if (metadata.CorrectedMeanLuma <= offsetLuma)
            {
                // A mean at or below the black level gives no usable ratio, so the maximum is
                // requested; the clamp below reduces it to 50.
                relativeChangeForFullCorrection = double.MaxValue;
            }
            else
            {
                relativeChangeForFullCorrection = (Parameters.TargetMeanLuma - offsetLuma) / (metadata.CorrectedMeanLuma - offsetLuma);
            }

            // Limit to 50
            if (relativeChangeForFullCorrection > 50.0)
            {
                relativeChangeForFullCorrection = 50.0;
            }

            // Limit to 0.02
            if (relativeChangeForFullCorrection < 0.02)
            {
                relativeChangeForFullCorrection = 0.02;
            }
            return relativeChangeForFullCorrection;
        }
    }
}
