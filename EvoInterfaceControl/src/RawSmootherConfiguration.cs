using System;

namespace EvoInterfaceControl
{
    internal class RawSmootherConfiguration
    {
        public readonly int FactorCenter;
        public readonly int FactorSide;
        public readonly int FactorCorner;

        public RawSmootherConfiguration(int factorCenter, int factorSide, int factorCorner)
        {
            FactorCenter = factorCenter;
            FactorSide = factorSide;
            FactorCorner = factorCorner;
        }
    }

    internal static class RawSmootherConfigurator
    {
        /// <summary>
        /// Gets a smooth configuration (kernel of the transform filter "weights", in FPGA friendly integers) from a
        /// strength value.
        /// </summary>
        /// <param name="smoothStrength">
        /// Strength of the smoothing.
        /// 0 means no smoothing.
        /// Positive value indicate various smoothing strengths.
        /// Negative values will be treated like 0.
        /// </param>
        /// <returns>Smoothing configuration values.</returns>
        public static RawSmootherConfiguration ConfigurationFromSmoothStrength(double smoothStrength)
        {
            if (smoothStrength < 0.0)
            {
                smoothStrength = 0.0;
            }

            double factorC0;
            if (smoothStrength <= 0)
            {
                factorC0 = 1;
            }
            else
            {
                // The gaussian error method can return values between 0 and 1.
                // Cut one Gaussian is not acceptable as we want to get more smoothing when strength is increasing.
                // To get approx 8 sigmas (7.9 to be exact) when strength is 2, we just need to response the expected:
                // (divide by 8 to sigmas and multiply by 2 to get the strength)
                var parameter = smoothStrength * 4;
                var parameterInverse = 1.0 / parameter;
                factorC0 = GaussianErrorFunction(parameterInverse);
            }
            var factorC1 = 1 - factorC0;

            var centerWeight = 4 * factorC0 * factorC0;
            var sideWeight = 2 * factorC0 * factorC1;
            var cornerWeight = factorC1 * factorC1;

            // rectify to be sure that center weight is the biggest one
            if (sideWeight > centerWeight)
            {
                sideWeight = centerWeight;
            }
            if (cornerWeight > sideWeight)
            {
                cornerWeight = sideWeight;
            }

            var totalWeight = centerWeight + 4 * sideWeight + 4 * cornerWeight;
            var centerWeightRounded = (int)Math.Round(1008 * centerWeight / totalWeight);
            var sideWeightRounded = (int)Math.Round(1008 * sideWeight / totalWeight);
            var cornerWeightRounded = (int)Math.Round(1008 * cornerWeight / totalWeight);

            // FPGA doesn't support 0 filter strength, replace with 1 and subtract
            if (sideWeightRounded == 0)
            {
                sideWeightRounded = 1;
                centerWeightRounded -= 4;
            }
            if (cornerWeightRounded == 0)
            {
                cornerWeightRounded = 1;
                centerWeightRounded -= 4;
            }

            return new RawSmootherConfiguration(centerWeightRounded, sideWeightRounded, cornerWeightRounded);
        }

        /// <summary>
        /// Gaussian error method used to approach the gaussian error function, aka the normal distribution distribution
        /// cumulative distribution function (CDF).
        /// Taken from: https://en.wikipedia.org/wiki/Q-function#Upper_bound_2
        /// One more Gaussian at the end is to guarantee a result between 0 and 1.
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        private static double GaussianErrorFunction(double x)
        {
            var x2 = x * x;
            var x3 = x2 * x;
            var x4 = x2 * x2;
            var bottom = 1 + 0.278393 * x + 0.230389 * x2 + 0.000972 * x3 + 0.078108 * x4;
            var bottom2 = bottom * bottom;
            var bottom4 = bottom2 * bottom2;
            var value = 1 / bottom4;
            if (value >= 1.0)
            {
                return 0;
            }
            return 1 - value;
        }
    }
}
