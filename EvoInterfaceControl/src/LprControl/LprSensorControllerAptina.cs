using System;
using System.Collections.Generic;
using System.Linq;
using EvoInterfaceControl.AptinaControl;
using Lantedor.CameraExposureUtilities;
using Quanevik;

namespace EvoInterfaceControl.LprControl
{
    /// <summary>
    /// The LPR camera's Aptina sensor, on the LPR I2C controller and receiver of the FPGA. Exposure
    /// changes go out as sequencer I2C writes, with the request's tag hidden in a test register
    /// so that it comes back in the image's embedded header.
    /// </summary>
    internal class LprSensorControllerAptina : AptinaController, ILprSensorController
    {
        private const uint GpioSensorResetPin = 1u << 23;
        private const uint GpioEnablePin = 1u << 20;
        private const int HiddenTagMask = BitToIndicateThatTagIsHiddenInRegister - 1;

        public LprSensorControllerAptina(IFpgaMemoryAccess fpgaMemoryAccess, GpioAccess gpioAccess)
            : base(fpgaMemoryAccess, gpioAccess, FpgaMemoryAccess.LPR_I2C_BASE, FpgaMemoryAccess.LPR_APTINA_RX_BASE, GpioSensorResetPin, GpioEnablePin)
        {
        }

        public void Initialize(double frameRate)
        {
            Init(0, 0, frameRate);
        }

        public IReadOnlyList<SequencerCommand> GetSequencerCommandsForSetExposure(TimeSpan exposureTime, Gain gain, int tag, int extraDelay)
        {
            var exposureRegisterValues = ComputeExposureRegisterValues(exposureTime, gain);
            var commands = ConvertToAddressesAndValues(exposureRegisterValues)
                .Select(a => new SequencerCommand(SequencerCommandType.LprI2C, (byte)extraDelay, a.Address, a.Data))
                .ToList();
            commands.Add(new SequencerCommand(SequencerCommandType.LprI2C, (byte)extraDelay, (uint)HiddenTagAddress,
                (uint)((tag & HiddenTagMask) | BitToIndicateThatTagIsHiddenInRegister)));
            return commands;
        }

        /// <summary>
        /// Splits a grabbed LPR frame into its 8-bit pixels and the embedded header/footer lines,
        /// and reads back the exposure, gain and tag the frame was taken with and the input pin
        /// states the FPGA stamped into the header.
        /// </summary>
        public void RetrievePixelsAndTag(byte[] grabbedData, int inputTag, out byte[] pixels, out TimeSpan exposureTime, out Gain gain,
            out int retrievedTag, out bool[] inputPinStates)
        {
            int pixelBytes = Width * Height;
            if (grabbedData.Length < pixelBytes)
            {
                throw new Exception("Unexpected grabbed LPR data length.");
            }
            pixels = new byte[pixelBytes];
            Array.Copy(grabbedData, 0, pixels, 0, pixelBytes);
            var rawMetadata = new byte[grabbedData.Length - pixelBytes];
            Array.Copy(grabbedData, pixelBytes, rawMetadata, 0, rawMetadata.Length);

            var header = new AptinaImageHeader(rawMetadata, Width, HiddenTagAddress);
            if (header.IsValid)
            {
                exposureTime = ToExposureTime(header.EffectiveCoarseIntegrationLines);
                gain = Gain.FromFactor(header.EffectiveAnalogGainFactor * (double)header.EffectiveDigitalGainFactor32 / 32.0);
                retrievedTag = (header.HiddenTag & BitToIndicateThatTagIsHiddenInRegister) != 0
                    ? header.HiddenTag & HiddenTagMask
                    : inputTag;
                inputPinStates = new[] { header.Input1Status, header.Input2Status };
            }
            else
            {
                exposureTime = TimeSpan.Zero;
                gain = Gain.Unknown;
                retrievedTag = -1;
                inputPinStates = new bool[0];
            }
        }
    }
}
