/*
 * Contract for a sun estimator that takes exposure results through Analyze, proposes further
 * exposures, and exposes its current estimate.
 */
using System.Collections.Generic;
using System.Xml;

using Lantedor.CameraExposureUtilities;
using Lantedor.LicensePlateManagement.PlateReader.Cameras;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure.ReflectiveAndNonReflective.SunEstimation
{
    public interface ISunEstimator
    {
        /// <summary>
        /// Nullable, matching the optional starting value given to Init.
        /// </summary>
        double? SunEstimation { get; }

        void Analyze(AutoExposureInfo exposureInfo, ExposureTagSource exposureTagSource, int exposureIndex);

        IReadOnlyList<ExposureTimeGainFlashTag> GetNextExposure(AutoExposureInfo exposureInfo);

        /// <summary>
        /// Init takes settings and an optional starting estimate, and SaveState writes the
        /// estimator's state to XML.
        /// </summary>
        void Init(AutoExposureSettings autoExposureSettings, double? initialSunEstimation);
        void SaveState(XmlWriter xmlWriter);
    }
}
