/*
 * Immutable group of the four values for one exposure setting: coarse integration time, a
 * digital-test register word, global gain, and an int analog gain factor.
 */
namespace EvoInterfaceControl.AptinaControl
{
    struct ExposureRegisterValues
    {
        public readonly ushort CoarseIntegrationTime;
        public readonly ushort GlobalGain;
        public readonly ushort DigitalTest;
        public readonly int AnalogGainFactor;

        /// <summary>
        /// Parameters come in the order coarse time, digital test, global gain, analog factor,
        /// which is not the field order, so callers passing arguments by position must follow this
        /// signature.
        /// </summary>
        public ExposureRegisterValues(ushort coarseIntegrationTime, ushort digitalTest, ushort globalGain, int analogGainFactor)
        {
            CoarseIntegrationTime = coarseIntegrationTime;
            GlobalGain = globalGain;
            AnalogGainFactor = analogGainFactor;
            DigitalTest = digitalTest;
        }
    }
}
