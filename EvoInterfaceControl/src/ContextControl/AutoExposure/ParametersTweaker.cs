/*
 * Returns a copy of the auto-exposure parameters with the auto-iris thresholds adjusted to fit the
 * exposure and gain ranges. The close threshold is raised to at least four times the minimum
 * exposure. The open threshold is raised until the range between the close and open points spans
 * at least a factor of 6. If the ranges still cannot hold these margins, auto-iris is turned off
 * with a warning; the adjusted thresholds are written either way.
 */
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl.AutoExposure
{
    internal static class ParametersTweaker
    {
        /// <summary>
        /// After opening, the maximum gain must still be at least 4 times the open-threshold gain.
        /// </summary>
        private const double AfterOpenRequiredFactor = 4.0;
        private const double BeforeCloseRequiredFactor = 4.0;
        /// <summary>
        /// Required overall factor of exposure × gain between the close point and the open point.
        /// </summary>
        private const double StableIrisRequiredFactor = 6.0;

        public static ContextAutoExposureParameters MakeAutoIrisParametersCompatibleWithAutoExposureParameters(ContextAutoExposureParameters inputParameters)
        {
            var parameters = new ContextAutoExposureParameters(inputParameters);
            var isIrisAutomatic = parameters.UseAutoIris;

            if (!isIrisAutomatic)
                return parameters;

            var minGain = Gain.FromDecibels(parameters.MinGainDecibels);
            var maxGain = Gain.FromDecibels(parameters.MaxGainDecibels);

            var autoIrisParameters = parameters.AutoIrisParameters;

            // Also make sure the iris doesn't close just because 
            // we're limited at the shortest exposure to feed enough light.
            var exposureTimeUnderWhichWeCloseIris = TimeSpanUtilities.Max(autoIrisParameters.ExposureTimeUnderWhichWeCloseIris,
                TimeSpanUtilities.MultiplyBy(parameters.MinExposureTime, BeforeCloseRequiredFactor));

            // If it's impossible due to shutter range, revert to manual 
            // iris handling in software
            if (exposureTimeUnderWhichWeCloseIris > parameters.MaxExposureTime)
            {
                isIrisAutomatic = false;
            }


            // Make sure there is a large enough exposure range between closing the iris and opening it.
            var gainOverWhichWeOpenIris = GainUtilities.Max(autoIrisParameters.GainOverWhichWeOpenIris, minGain);
            // Light range between the two iris points: (open gain / min gain) × (max exposure /
            // close exposure). A gain factor of 2 against 1, with 10 ms against 5 ms, gives 4.
            // That is below 6, so the open gain is scaled by 1.5 to 3.
            var ratio = gainOverWhichWeOpenIris.ScaleFactor / minGain.ScaleFactor * TimeSpanUtilities.DivideBy(parameters.MaxExposureTime, exposureTimeUnderWhichWeCloseIris);
            if (ratio < StableIrisRequiredFactor)
            {
                gainOverWhichWeOpenIris = Gain.FromFactor(gainOverWhichWeOpenIris.ScaleFactor * (StableIrisRequiredFactor / ratio));
            }

            // With a maximum gain factor of 8 and an open gain of 3, this is about 2.67, which is
            // under 4, so auto-iris is disabled.
            var numberOfExposureValues = maxGain.ScaleFactor / gainOverWhichWeOpenIris.ScaleFactor;
            if (numberOfExposureValues < AfterOpenRequiredFactor)
                isIrisAutomatic = false;

            autoIrisParameters.ExposureTimeUnderWhichWeCloseIris = exposureTimeUnderWhichWeCloseIris;
            autoIrisParameters.GainOverWhichWeOpenIris = gainOverWhichWeOpenIris;

            if (!isIrisAutomatic)
            {
                Log.LogWarning("Disabling context camera auto-iris because exposure and gain ranges cannot be satisfied.");
                parameters.UseAutoIris = false;
            }

            return parameters;
        }
    }
}
