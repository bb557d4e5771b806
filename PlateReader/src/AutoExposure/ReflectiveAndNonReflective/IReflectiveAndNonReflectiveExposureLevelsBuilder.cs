/*
 * Declares a builder that turns auto exposure settings and time and gain bounds into two
 * exposure-and-gain lists. One list is for non-reflective plates and one is for reflective plates,
 * and both are returned through out parameters. It also declares an enum tagging which purpose an
 * exposure serves.
 */
using System;
using System.Collections.Generic;
using Lantedor.CameraExposureUtilities;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure.ReflectiveAndNonReflective
{
    public enum ExposureTagSource
    {
        None,
        ForReflectivePlates,
        ForNonReflectivePlates,
        ForSunEstimator
    }

    public interface IReflectiveAndNonReflectiveExposureLevelsBuilder
    {
        void GenerateExposureAndGains(
            Lantedor.LicensePlateManagement.PlateReader.Cameras.AutoExposureSettings autoExposureSettings,
            TimeSpan exposureTimeMin,
            TimeSpan exposureTimeMax,
            Gain gainMin,
            Gain gainMax,
            out IReadOnlyList<ExposureAndGain> exposureAndGainsForNonReflective,
            out IReadOnlyList<ExposureAndGain> exposureAndGainsForReflective);
    }
}
