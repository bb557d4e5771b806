/*
 * Contract for a component that Analyze feeds with exposure results, that proposes further
 * exposures, and that raises SampleCollected with a DualFlashReflectanceSample.
 */
using System;
using System.Collections.Generic;

using Lantedor.CameraExposureUtilities;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure.ReflectiveAndNonReflective.ReflectanceEvaluation
{
    public interface IDualFlashSampleCollector
    {
        event Action<DualFlashReflectanceSample> SampleCollected;

        void Analyze(AutoExposureInfo exposureInfo, ExposureTagSource exposureTagSource, int exposureIndex);

        /// <summary>
        /// A list is returned, so more than one exposure tag can be proposed at once.
        /// </summary>
        IReadOnlyList<ExposureTimeGainFlashTag> GetNextExposure(AutoExposureInfo exposureInfo);
    }
}
