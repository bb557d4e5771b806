/*
 * Adjusts the relative flash duration with hysteresis on sensor gain. A run of
 * FrameCountBeforeChangingFlash consecutive frames at or above the upper gain threshold multiplies
 * the duration by m_flashFactor, up to 1. A run at or below the lower threshold divides it, and it
 * drops to 0 once it falls under RelativeMinFraction. Gains between the thresholds reset both
 * countdowns. Reset must be called first to supply the parameters and the step factor.
 */
using System;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl.AutoExposure
{
    internal class ContextFlashController : IContextFlashController
    {
        private ContextFlashControllerParameters m_parameters;
        /// <summary>
        /// Frames remaining in the current low-gain run before a decrease; it is refilled whenever
        /// the run breaks.
        /// </summary>
        private int m_countDownBeforeDecreasingFlashDuration;
        private int m_countDownBeforeIncreasingFlashDuration;
        /// <summary>
        /// Per-step multiplier, set in Reset.
        /// </summary>
        private double m_flashFactor;

        public double FlashRelativeDuration { get; private set; }

        public double ComputeFlashRelativeDuration(Gain gain)
        {
            if (gain >= m_parameters.GainOverWhichWeIncreaseFlashDuration)
            {
                m_countDownBeforeIncreasingFlashDuration--;
                // Re-arming the opposite countdown means a decrease needs a fresh, unbroken run of
                // low-gain frames.
                m_countDownBeforeDecreasingFlashDuration = m_parameters.FrameCountBeforeChangingFlash;
                if (m_countDownBeforeIncreasingFlashDuration <= 0)
                {
                    m_countDownBeforeIncreasingFlashDuration = m_parameters.FrameCountBeforeChangingFlash;
                    // When the flash is off, multiplying 0 would keep it off, so the first step
                    // jumps straight to the minimum fraction.
                    if (FlashRelativeDuration <= 0.0)
                        FlashRelativeDuration = m_parameters.RelativeMinFraction;
                    else
                        FlashRelativeDuration = Math.Min(1.0, FlashRelativeDuration * m_flashFactor);
                }
            }
            else if (gain <= m_parameters.GainUnderWhichWeDecreaseFlashDuration)
            {
                m_countDownBeforeDecreasingFlashDuration--;
                m_countDownBeforeIncreasingFlashDuration = m_parameters.FrameCountBeforeChangingFlash;
                if (m_countDownBeforeDecreasingFlashDuration <= 0)
                {
                    m_countDownBeforeDecreasingFlashDuration = m_parameters.FrameCountBeforeChangingFlash;
                    // At the minimum of 0.00025, one division gives about 0.000218, which is below
                    // the minimum, so the flash switches off.
                    FlashRelativeDuration /= m_flashFactor;

                    if (FlashRelativeDuration < m_parameters.RelativeMinFraction)
                    {
                        FlashRelativeDuration = 0.0;
                    }
                }
            }
            else
            {
                m_countDownBeforeDecreasingFlashDuration = m_parameters.FrameCountBeforeChangingFlash;
                m_countDownBeforeIncreasingFlashDuration = m_parameters.FrameCountBeforeChangingFlash;
            }

            return FlashRelativeDuration;
        }

        public void Reset(ContextFlashControllerParameters parameters)
        {
            m_parameters = parameters;
            m_countDownBeforeDecreasingFlashDuration = m_parameters.FrameCountBeforeChangingFlash;
            m_countDownBeforeIncreasingFlashDuration = m_parameters.FrameCountBeforeChangingFlash;
            // Chosen so that StepCountForFullFlash steps take the minimum up to 1. With the
            // defaults 0.00025 and 60, the factor is 4000^(1/60) ≈ 1.148.
            m_flashFactor = Math.Pow(1.0 / m_parameters.RelativeMinFraction, 1.0 / m_parameters.StepCountForFullFlash);
        }
    }
}
