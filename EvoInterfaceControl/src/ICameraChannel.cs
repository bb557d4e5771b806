/*
 * Camera channel contract: an image event, the frame size, gain and exposure limits, manual
 * exposure, gain and flash setting with a caller tag, iris commands, sensor register access and a
 * temperature reading.
 */
using System;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl
{
    public interface ICameraChannel
    {
        event NewImageReceivedDelegate NewImageReceived;
        int Width { get; }
        int Height { get; }
        /// <summary>
        /// Gain limits come both in decibels and as Gain values, matching the manual setters, which
        /// accept either form.
        /// </summary>
        double MinGainDecibels { get; }
        Gain MinGain { get; }
        double MaxGainDecibels { get; }
        Gain MaxGain { get; }
        TimeSpan MinExposureTime { get; }
        TimeSpan MaxExposureTime { get; }
        void SetManualExposureAndGain(TimeSpan exposureTime, double gainDecibels, int tag);
        void SetManualExposureGainAndFlash(TimeSpan exposureTime, double gainDecibels, double flashFraction, int tag);
        void SetManualExposureGainAndFlash(TimeSpan exposureTime, Gain gain, double flashFraction, int tag);
        void IrisExecuteCommand(IrisCommand irisCommand);
        ISensorRegisterAccess SensorRegisterAccess { get; }
        double ReadTemperatureCelcius();
    }
}
