using System;
using Lantedor.CameraExposureUtilities;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure.ReflectiveAndNonReflective
{
    /// <summary>
    /// Helper class for computing exposure factors.
    /// </summary>
    internal static class ExposureFactorHelper
    {
        /// <summary>
        /// Computes the exposure factor for supplied exposure and gain.
        /// </summary>
        /// <param name="exposureAndGain">The exposure and gain.</param>
        /// <returns>The exposure factor.</returns>
        public static Double ComputeExposureFactor(ExposureAndGain exposureAndGain)
        {
            // Compute exposure time in milliseconds
            var exposureMilliseconds = exposureAndGain.ExposureTime.TotalMilliseconds;
            var gain = exposureAndGain.Gain;
            return exposureMilliseconds * gain.ScaleFactor;
        }
    }
}
