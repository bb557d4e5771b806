using System;
using System.Threading.Tasks;
using EvoInterfaceControl.ContextControl;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.Context
{
    internal interface IFixedPatternNoiseCalibrator
    {
        event Action<CalibrationImageRequestType, TimeSpan, Gain> CalibrationImageRequested;
        event Action<FixedPatternNoiseCalibrationData> CalibrationDataReady;

        ContextFixedPatternNoiseCalibrationParameters Parameters { get; set; }

        Task StopAsync();

        // if isCalibrationImage is false, pixels are overwritten with processed data (CorrectedPixels).
        // Otherwise, pixels are considered static offsets which are combined with existing static offsets.
        void ProcessImage(byte[] pixels, IContextImageMetaData metaData, bool isCalibrationImage);

        void SaveInternalImagesForDebug();
    }
}
