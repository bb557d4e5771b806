/*
 * Builds an ascending list of exposure-and-gain levels whose combined brightness factor grows by
 * roughly a fixed ratio per level. The two-point Build turns a minimum and a maximum into a
 * three-corner path: it raises exposure time at the minimum gain first, then raises gain at the
 * maximum exposure. The list Build walks each pair of neighbouring corners and asks BuildSection
 * for the geometric steps between them, excluding the far end. It then appends the last corner
 * once.
 */
using System;
using System.Collections.Generic;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl.AutoExposure
{
    public static class ExposureLevelsBuilder
    {
        public static ExposureAndGain[] Build(ExposureAndGain minExposure, ExposureAndGain maxExposure, double stepFactor)
        {
            var gain1 = minExposure.Gain;
            var gain2 = maxExposure.Gain;
            // When the two exposure times or the two gains are equal, one leg of this path has
            // zero length and is skipped by the list Build.
            var boundaries = new List<ExposureAndGain>
            {
                new ExposureAndGain(minExposure.ExposureTime, gain1), new ExposureAndGain(maxExposure.ExposureTime, gain1), new ExposureAndGain(maxExposure.ExposureTime, gain2)
            };

            return Build(boundaries, stepFactor);
        }

        /// <summary>
        /// boundaries needs at least one entry because the first one is read unconditionally; a
        /// single entry yields just that entry.
        /// </summary>
        public static ExposureAndGain[] Build(IList<ExposureAndGain> boundaries, double exposureStepFactor)
        {
            var result = new List<ExposureAndGain>();
            var exposureAndGain1 = boundaries[0];
            for (var i = 1; i < boundaries.Count; i++)
            {
                var exposureAndGain2 = boundaries[i];
                // Identical neighbours are skipped because BuildSection would throw for a total
                // factor of exactly 1.
                if (exposureAndGain2.ExposureTime != exposureAndGain1.ExposureTime || Math.Abs(exposureAndGain2.Gain.Decibels - exposureAndGain1.Gain.Decibels) > double.Epsilon)
                {
                    result.AddRange(BuildSection(exposureAndGain1, exposureAndGain2, exposureStepFactor));
                }

                exposureAndGain1 = exposureAndGain2;
            }

            result.Add(boundaries[boundaries.Count - 1]);

            return result.ToArray();
        }

        private static IEnumerable<ExposureAndGain> BuildSection(ExposureAndGain exposureAndGain1, ExposureAndGain exposureAndGain2, double stepFactor)
        {
            var exposureFactor = exposureAndGain2.ExposureTime.DivideBy(exposureAndGain1.ExposureTime);
            var gainScaleFactor = exposureAndGain2.Gain.ScaleFactor / exposureAndGain1.Gain.ScaleFactor;
            // Brightness is treated as exposure time times linear gain, so the two ratios
            // multiply; for example, 1 ms to 8 ms at constant gain gives 8.
            var totalScaleFactor = exposureFactor * gainScaleFactor;
            if (totalScaleFactor <= 1.0)
            {
                throw new Exception($"Exposure time and gain should increase ({exposureAndGain1}) vs ({exposureAndGain2})!");
            }

            // The step count is the rounded logarithm in base stepFactor: 8 with stepFactor 2
            // gives 3. stepFactor must exceed 1 for this count to be positive. A ratio below the
            // square root of stepFactor rounds to 0, and the section then adds nothing, not even
            // its start.
            var numberofExposures = (int)Math.Round(Math.Log(totalScaleFactor, stepFactor));
            var result = new List<ExposureAndGain>(numberofExposures);
            if (numberofExposures == 0)
            {
                return result;
            }

            // Per-step roots spread the ratio evenly: 8 over 3 steps gives 2, producing 1, 2 and 4
            // ms, with 8 ms coming from the next section or the final append.
            var exposureFactorPerStep = Math.Pow(exposureFactor, 1.0 / numberofExposures);
            var gainScaleFactorPerStep = Math.Pow(gainScaleFactor, 1.0 / numberofExposures);
            // Adding a fixed number of decibels per step is the same as multiplying the linear
            // gain by gainScaleFactorPerStep each step.
            var gainDbPerStep = GainUtilities.ScaleFactorToDecibels(gainScaleFactorPerStep);
            result.Add(exposureAndGain1);
            for (var i = 1; i < numberofExposures; i++)
            {
                // Each level is computed from the section start rather than from the previous
                // level, so tick truncation does not accumulate across steps.
                var exposureTime = exposureAndGain1.ExposureTime.MultiplyBy(Math.Pow(exposureFactorPerStep, i));
                var gain = Gain.FromDecibels(exposureAndGain1.Gain.Decibels + gainDbPerStep * i);
                result.Add(new ExposureAndGain(exposureTime, gain));
            }

            return result;
        }
    }
}
