/*
 * Receives uncorrected Mono8 images one at a time, with their gain and flags for closed iris,
 * final processing and debug saving. It publishes FixedPatternNoiseCalibrationData through
 * CalibrationDataReady.
 */
using System;
using EvoInterfaceControl.Context;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl
{
    internal interface IOffsetEstimator
    {
        event Action<FixedPatternNoiseCalibrationData> CalibrationDataReady;
        void AddImage(Mono8Image uncorrectedImage, Gain gain, bool isImageWithClosedIris, bool shouldPerformFinalProcessing, bool shouldSaveForDebug);
        void SaveInternalImagesForDebug();
    }
}
