/*
 * Builds an ascending ladder of exposure time and gain pairs for auto exposure, where each step
 * raises the total exposure (time times gain scale factor) by roughly the configured step factor.
 * The parameter overload makes three corner points. The list overload walks each pair of
 * consecutive corners and fills the stretch between them with BuildSection. It then closes the
 * ladder with the last corner.
 */
using System;
using System.Collections.Generic;
using EvoInterfaceControl.Utilities;

namespace EvoInterfaceControl.ContextControl.AutoExposure
{
    public static class ExposureLevelsBuilder
    {
        public static ExposureAndGain[] Build(ContextAutoExposureParameters parameters)
        {
            var minGain = Gain.FromDecibels(parameters.MinGainDecibels);
            var maxGain = Gain.FromDecibels(parameters.MaxGainDecibels);

            // Exposure time rises first while gain stays at its minimum, and only then does gain
            // rise at maximum time, so longer exposure is used before extra gain.
            var exposureAndGains = new List<ExposureAndGain>
            {
                new ExposureAndGain(parameters.MinExposureTime, minGain),
                new ExposureAndGain(parameters.MaxExposureTime, minGain),
                new ExposureAndGain(parameters.MaxExposureTime, maxGain) ,
            };
            return Build(exposureAndGains, parameters.ExposureStepFactor);
        }

        public static ExposureAndGain[] Build(IList<ExposureAndGain> boundaries,
            double exposureStepFactor)
        {
            var exposureAndGains = new List<ExposureAndGain>();

            // An empty list throws here, and a list with a single corner yields just that corner.
            ExposureAndGain previousExposureAndGain = boundaries[0];
            for (int index = 1; index < boundaries.Count; index++)
            {
                var boundaryExposureAndGain = boundaries[index];
                // Identical neighbours are skipped, because their section would have a total
                // factor of 1 and BuildSection would throw.
                if (boundaryExposureAndGain.ExposureTime != previousExposureAndGain.ExposureTime ||
                    Math.Abs(boundaryExposureAndGain.Gain.Decibels -
                        previousExposureAndGain.Gain.Decibels) > double.Epsilon)
                {
                        // Each section holds its start point but not its end, so a shared corner
                        // appears only once; the end comes from the next section or from the final
                        // Add.
                        exposureAndGains.AddRange(BuildSection(previousExposureAndGain,
                            boundaryExposureAndGain,
                            exposureStepFactor));
                }
                previousExposureAndGain = boundaryExposureAndGain;
            }
            exposureAndGains.Add(boundaries[boundaries.Count-1]);
            return exposureAndGains.ToArray();
        }

        private static IEnumerable<ExposureAndGain> BuildSection(ExposureAndGain exposureAndGain1,
            ExposureAndGain exposureAndGain2,
            double stepFactor)
        {
            var exposureFactor = exposureAndGain2.ExposureTime.DivideBy(exposureAndGain1.ExposureTime);
            var gainFactor = exposureAndGain2.Gain.ScaleFactor / exposureAndGain1.Gain.ScaleFactor;

            // Example: going from 100 µs to 1600 µs at equal gain gives 16 × 1 = 16.
            var totalExposureGainFactor = exposureFactor * gainFactor;
            if (totalExposureGainFactor <= 1.0)
            {
                throw new Exception($"Exposure time and gain should increase " +
                    $"({exposureAndGain1}) vs ({exposureAndGain2})!");
            }

            // The step count is the nearest whole number, so a factor of 16 with step factor 2
            // gives 4. Totals below the square root of stepFactor round to 0.
            var exponent = (int)Math.Round(Math.Log(totalExposureGainFactor, stepFactor));

            var exposureAndGains = new List<ExposureAndGain>(exponent);

            // With no steps the whole section is left out, including its start point.
            if (exponent == 0)
            {
                return exposureAndGains;
            }

            // The factor is split into equal geometric steps: 16 over 4 steps is 2 per step, which
            // gives times of 100, 200, 400 and 800 µs.
            double timeMultiplierPerStep = Math.Pow(exposureFactor,1.0/exponent);
            double gainMultiplierPerStepScaleFactor = Math.Pow(gainFactor, 1.0/exponent);

            double gainMultiplierPerStepDecibels = GainUtilities.ScaleFactorToDecibels(gainMultiplierPerStepScaleFactor);
            exposureAndGains.Add(exposureAndGain1);
            for (int index = 1; index < exponent; index++)
            {
                var intermediateExposureTime = exposureAndGain1.ExposureTime.MultiplyBy(
                    Math.Pow(timeMultiplierPerStep, index));
                // Gain moves in equal decibel increments, which spreads it geometrically in scale
                // factor in the same way time is spread.
                var intermediateGain = Gain.FromDecibels(exposureAndGain1.Gain.Decibels +
                    gainMultiplierPerStepDecibels * index);
                exposureAndGains.Add(new ExposureAndGain(intermediateExposureTime, intermediateGain));
            }
            return exposureAndGains;
        }
    }
}
