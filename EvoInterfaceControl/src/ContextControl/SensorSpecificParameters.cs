/*
 * Holds per-sensor constants: the black offset, the allowed extra grain, and paired low and high
 * gain thresholds for several image-processing stages. The colour sensor shifts every threshold up
 * by 13, and an unknown sensor type throws.
 */
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl
{
    internal class SensorSpecificParameters
    {
        /// <summary>
        /// Raw luma level treated as black; auto-exposure subtracts it from both the mean and the
        /// target luma.
        /// </summary>
        public readonly double BlackOffset;
        public readonly double ChromaFactorLowGainThreshold;
        public readonly double ChromaFactorHighGainThreshold;
        public readonly double ColorMatrixLowGainThreshold;
        public readonly double ColorMatrixHighGainThreshold;
        public readonly double EnhancementNoiseLowGainThreshold;
        public readonly double EnhancementNoiseHighGainThreshold;
        public readonly double GammaLowGainThreshold;
        public readonly double GammaHighGainThreshold;
        public readonly double RawSmoothingLowGainThreshold;
        public readonly double RawSmoothingHighGainThreshold;
        public readonly Gain AllowedExtraGrain;

        public SensorSpecificParameters(ContextCameraChannelStartParameters.SensorType chipVersion)
        {
            // Offset added to every threshold below: 0 for Ar0134 and 13 for Ar0135Color.
            double chromaFactorIncreaseGainThreshold;
            switch (chipVersion)
            {
                case ContextCameraChannelStartParameters.SensorType.Ar0134:
                    BlackOffset = 297;
                    chromaFactorIncreaseGainThreshold = 0;
                    AllowedExtraGrain = Gain.UnitGain;
                    break;
                case ContextCameraChannelStartParameters.SensorType.Ar0135Color:
                    BlackOffset = 165;
                    chromaFactorIncreaseGainThreshold = 13;
                    AllowedExtraGrain = Gain.FromDecibels(10);
                    break;
                default:
                    throw new System.Exception("Unknown Aptina chip version: " + chipVersion);
            }
            // Ar0134 gives 28 and 34 here, while Ar0135Color gives 41 and 47.
            ChromaFactorLowGainThreshold = 28 + chromaFactorIncreaseGainThreshold;
            ChromaFactorHighGainThreshold = 34 + chromaFactorIncreaseGainThreshold;
            ColorMatrixLowGainThreshold = 20 + chromaFactorIncreaseGainThreshold;
            ColorMatrixHighGainThreshold = 28 + chromaFactorIncreaseGainThreshold;
            EnhancementNoiseLowGainThreshold = 15 + chromaFactorIncreaseGainThreshold;
            EnhancementNoiseHighGainThreshold = 18 + chromaFactorIncreaseGainThreshold;
            GammaLowGainThreshold = 20 + chromaFactorIncreaseGainThreshold;
            GammaHighGainThreshold = 28 + chromaFactorIncreaseGainThreshold;
            RawSmoothingLowGainThreshold = 18 + chromaFactorIncreaseGainThreshold;
            RawSmoothingHighGainThreshold = 28 + chromaFactorIncreaseGainThreshold;
        }
    }
}
