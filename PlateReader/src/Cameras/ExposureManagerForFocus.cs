/*
 * Maps one exposure level between 0 and 1 to an iris fraction, an exposure time and a gain for
 * focus checks. The lowest quarter of the level opens the iris geometrically from 5% to fully
 * open, while exposure and gain stay at their minimums. The rest raises the combined
 * exposure-times-gain factor geometrically from 1 to its full range, spending exposure time first
 * and adding gain only once exposure is at its maximum. The limits come from the exposure
 * capabilities given to the constructor.
 */
using System;
using EvoInterfaceControl;
using Lantedor.CameraExposureUtilities;

namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    /// <summary>
    /// Calculate exposures to check focus between 2 values.
    /// </summary>
    /// <remarks>The range may be increased once the iris is fully open, since we want to see objects that would be farther
    /// than when the iris is fully closed. Reference: GEN-79064</remarks>
    internal class ExposureManagerForFocus
    {
        /// <summary>
        /// This value is chosen so that the exposure is ~ 5 ms when the iris is at 100%
        /// </summary>
        private const double InputRangeDedicatedToIris = 1.0 / 4.0;

        private readonly double m_exposureTimeMax;
        private readonly double m_exposureTimeMin;
        private readonly double m_gainMax;
        private readonly double m_gainMin;
        
        /// <summary>
        /// <see cref="CameraSetFocusExtended"/> to know why we cap at 5%.
        /// </summary>
        private const double MinIrisFraction = 0.05;
        

        public ExposureManagerForFocus(QualaZo.Common.Objects.PlateReader.Interface.ExposureCapabilities capabilities)
        {
            m_exposureTimeMin = capabilities.MinExposureCapability;
            m_exposureTimeMax = capabilities.MaxExposureCapability;
            m_gainMin = capabilities.MinGainCapability;
            m_gainMax = capabilities.MaxGainCapability;
        }

        public void Begin()
        {
        }

        public SetFocusExposureResultExtended SetExposure(double exposureLevel)
        {
            // Ranges are ratios: maximum exposure over minimum, and the gain span in decibels
            // turned into a linear factor. Their product is the total brightness multiplier
            // available.
            var exposureTimeRange = m_exposureTimeMax / m_exposureTimeMin;
            var gainRange = GainUtilities.DecibelsToScaleFactor(m_gainMax - m_gainMin);
            var totalRange = exposureTimeRange * gainRange;

            // A total range of 1 or less, as with equal minimum and maximum exposure and gain,
            // would make the power below flat or falling, so it is rejected.
            if (totalRange <= 1)
            {
                throw new Exception("Exposure time and gain should increase!");
            }

            if (exposureLevel < 0)
            {
                exposureLevel = 0;
            }

            if (exposureLevel > 1)
            {
                exposureLevel = 1;
            }

            double higherPartOfInputRange;
            double lowerPartOfInputRange;
            // Example: level 0.625 gives a higher part of (0.625 - 0.25) / 0.75 = 0.5 and an iris
            // part of 1; level 0.125 gives a higher part of 0 and an iris part of 0.5.
            if (exposureLevel > InputRangeDedicatedToIris)
            {
                higherPartOfInputRange = (exposureLevel - InputRangeDedicatedToIris) / (1 - InputRangeDedicatedToIris);
                lowerPartOfInputRange = 1;
            }
            else
            {
                higherPartOfInputRange = 0;
                lowerPartOfInputRange = exposureLevel / (InputRangeDedicatedToIris);
            }

            // totalRange is always > 1
            var outputRange = Math.Pow(totalRange, higherPartOfInputRange);

            // Exposure time takes the factor up to its own range. With an exposure range of 60, a
            // factor of 30 gives minimum exposure × 30 at minimum gain, while a factor of 120
            // gives maximum exposure and a gain ratio of 2.
            var exposureRangeForThisPart = outputRange < exposureTimeRange ? outputRange : exposureTimeRange;

            var gainRangeForThisPart = outputRange / exposureRangeForThisPart;

            var exposure = m_exposureTimeMin * exposureRangeForThisPart;
            var gain = m_gainMin + GainUtilities.ScaleFactorToDecibels(gainRangeForThisPart);

            if (exposure < m_exposureTimeMin)
            {
                exposure = m_exposureTimeMin;
            }

            if (exposure > m_exposureTimeMax)
            {
                exposure = m_exposureTimeMax;
            }

            if (gain < m_gainMin)
            {
                gain = m_gainMin;
            }

            if (gain > m_gainMax)
            {
                gain = m_gainMax;
            }

            // try to get 5mm at exposureLevel = 0.
            double irisFraction = MinIrisFraction * Math.Pow(20, lowerPartOfInputRange);
            // The iris part lies in 0..1, so 0.05 × 20^x already runs from 0.05 to 1, for example
            // 0.05 × √20 ≈ 0.224 at 0.5; these clamps only hold it inside that span.
            if (irisFraction < MinIrisFraction)
            {
                irisFraction = MinIrisFraction;
            }

            if (irisFraction > 1)
            {
                irisFraction = 1;
            }

            return new SetFocusExposureResultExtended
            {
                ExposureTime = exposure,
                Gain = gain,
                SetFocusExposureResult = new QualaZo.Common.Objects.PlateReader.Interface.SetFocusExposureResult
                {
                    IrisLevel = irisFraction
                }
            };
        }
    }
}
