using System;
using EvoInterfaceControl.ContextControl;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl
{
    internal interface IContextCameraGrabber : ICmosVersionProvider
    {
        ushort ChipVersion { get; }
        int Width { get; }
        int Height { get; }
        TimeSpan MinExposureTime { get; }
        TimeSpan MaxExposureTime { get; }
        TimeSpan ReadoutTime { get; }
        Gain MinGain { get; }
        Gain MaxGain { get; }
        int TotalGrabbedDataLengthBytes { get; } // Quadbayer data length with CRC in bytes
        TestPattern TestPattern { get; set; }

        event NewContextImageReceivedDelegate NewImageReceived;

        void ConfigureFixedPatternNoiseRemoval(FixedPatternNoiseCalibrationData calibrationData);

        /// <param name="colorPipelineParameters">can be null</param>
        void ConfigureExposureAndPipeline(ExposureSettings exposureSettings, bool bypass, ContextFixedPatternNoiseRemovalParameters fixedPatternNoiseRemovalParameters, ColorPipelineParametersExtended colorPipelineParameters);

        double ReadTemperatureCelcius();
        void PowerOff();
        void PowerOn();
        void PrepareToSync(TimeSpan exposureTime);

        /// <summary>
        /// Wait for the synchronized trigger resulting from the call to PrepareToSync.
        /// For the context grabber, wait for the current frame to be converted and passed to this SDK.
        /// for the 2200, wait for the sensor trigger which will read the sensor
        /// </summary>
        void FinishSync();
        void Init(double fps);

        void GiveNextImage(byte[] bytes, DateTime timeStamp, TimeSpan timeSpan, long frameIndex, double irisPosition, bool isIrisChanging);

        void SetSolidColor(ushort red, ushort greenRed, ushort greenBlue, ushort blue);

        void ProtectAgainstDmaControl();
        uint[] GetVdmaStatus();

        void CheckIfRunning();

        ISensorRegisterAccess SensorRegisterAccess { get; }
    }
}
