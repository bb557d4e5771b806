/*
 * Describes the sensor operations a channel builds on: frame geometry with header and footer
 * heights, gain and exposure limits, power, streaming, synchronization, LVDS tuning and
 * temperature reading. Exposure settings come back as a list of sequencer commands carrying a tag.
 */
using Quanevik;
using Lantedor.CameraExposureUtilities;
using System;
using System.Collections.Generic;

namespace EvoInterfaceControl.LprControl
{
    interface ILprSensorController : ICmosVersionProvider
    {
        int Width { get; }
        int Height { get; }

        int HeaderHeight { get; }

        int FooterHeight { get; }

        Gain MinGain { get; }

        Gain MaxGain { get; }

        TimeSpan MinExposureTime { get; }

        TimeSpan MaxExposureTime { get; }

        TimeSpan ReadoutTime { get; }

        bool RequiresSynchronization { get; }

        void PowerControl(uint powerStatus);
        void PrepareToSync(TimeSpan exposureTime);
        void FinishSync();
        void Initialize(double frameRate);
        IReadOnlyList<SequencerCommand> GetSequencerCommandsForSetExposure(TimeSpan exposureTime, Gain gain, int tag, int extraDelay);
        void LvdsTuning(IVdmaVerifier verifier);
        void LvdsTuning();
        void StreamingControl(bool enable);
        /// <summary>
        /// Returns the pixels, exposure time, gain, tag and input pin states from one grabbed
        /// buffer through out parameters.
        /// </summary>
        void RetrievePixelsAndTag(byte[] grabbedData, int inputTag, out byte[] pixels, out TimeSpan exposureTime, out Gain gain, out int retrievedTag, out bool[] inputPinStates);
        ISensorRegisterAccess SensorRegisterAccess { get; }

        double ReadTemperatureCelcius();
    }
}
