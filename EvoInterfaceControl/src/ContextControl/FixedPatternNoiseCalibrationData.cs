using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl
{
    /// <summary>
    /// Holds BVC prepared data from a specific sensor, or uses the first 
    /// </summary>
    internal class FixedPatternNoiseCalibrationData
    {
        public const int DecompressedOffsetShift = 16;

        public const byte Kill = 15;

        /// <summary>
        /// reference to how it was defined, multiply by 2^ OffsetShift (12) 
        /// </summary>
        public const int OffsetShift = 12;

        /// <summary>
        /// Compressed offsets are reference to how they were defined, and will not be overwritten 
        /// </summary>
        public readonly Mono8Image CompressedOffsets;

        public readonly short[] DecompressionLut;

        public readonly Mono32Image Offsets;

        public readonly Gain ReferenceGainForOffsets;

        public readonly Gain ReferenceGainForUncompressed;

        /// <summary>
        /// Allows testing the impact of a parameter, but then FPN calibration will have to be re-done to avoid negative pixel clipping.
        /// Allowed values 1-256, default is 64
        /// </summary>
        public readonly short? OverridenOffsetMultiplier;

        public FixedPatternNoiseCalibrationData(
            Mono32Image offsets,
            Mono8Image compressedOffsets,
            short[] decompressionLut,
            Gain referenceGainForOffsets,
            Gain referenceGainForUncompressed,
            short? overridenOffsetMultiplier = null)
        {
            Offsets = offsets;
            CompressedOffsets = compressedOffsets;
            DecompressionLut = decompressionLut;
            ReferenceGainForOffsets = referenceGainForOffsets;
            ReferenceGainForUncompressed = referenceGainForUncompressed;
            OverridenOffsetMultiplier = overridenOffsetMultiplier;
        }
    }
}
