using System;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure.ReflectiveAndNonReflective
{
    /// <summary>
    /// It encodes/decodes exposure tag.
    /// </summary>
    internal static class ExposureTagEncoderDecoder
    {
        private const int ExposureTagSourceBitCount = 2;
        private const int ExposureTagSourceBitPosition = 9;
        private const int ExposureTagSourceMask = 3 << ExposureTagSourceBitPosition;
        private const int ExposureTagSourceCodeForNonReflectivePlates = 1;
        private const int ExposureTagSourceCodeForReflectivePlates = 3;
        private const int ExposureTagSourceCodeForReflectanceEvaluator = 2;

        /// <summary>
        /// Decodes exposure tag
        /// </summary>
        /// <param name="exposureTag">The exposure tag to decode</param>
        /// <returns>The decoded exposure source (first value of the tuple) and exposure index (second value of the tuple).</returns>
        public static (ExposureTagSource exposureTagSource, int exposureIndex) DecodeExposureTag(Int32 exposureTag)
        {
            if (exposureTag < 0)
            {
                // No info present.
                return (ExposureTagSource.None, -1);
            }

            var exposureTagSourceCode = (exposureTag & ExposureTagSourceMask) >> ExposureTagSourceBitPosition;
            var exposureIndex = exposureTag & ~ExposureTagSourceMask;

            ExposureTagSource exposureTagSource;
            switch (exposureTagSourceCode)
            {
                case ExposureTagSourceCodeForNonReflectivePlates:
                    exposureTagSource = ExposureTagSource.ForNonReflectivePlates;
                    break;

                case ExposureTagSourceCodeForReflectivePlates:
                    exposureTagSource = ExposureTagSource.ForReflectivePlates;
                    break;

                case ExposureTagSourceCodeForReflectanceEvaluator:
                    exposureTagSource = ExposureTagSource.ForSunEstimator;
                    break;

                default:
                    return (ExposureTagSource.None, -1);
            }

            return (exposureTagSource, exposureIndex);
        }

        /// <summary>
        /// Gets the exposure tag for the sequencer to transmit to cameras.
        /// An exposure tag is encoded as a number in the range [0,2047].
        /// The 2 MSB's identify the exposure tag source, and 9 LSB's identify the exposure index.
        /// </summary>
        /// <param name="exposureTagSource">The exposure tag source.</param>
        /// <param name="exposureIndex">The exposure index.</param>
        /// <returns>The exposure tag.</returns>
        public static Int32 GetExposureTagForRepeatedCommand(ExposureTagSource exposureTagSource, Int32 exposureIndex)
        {
            if (exposureIndex >= (1 << ExposureTagSourceBitPosition))
            {
                throw new ArgumentException("Exposure index is so large that it clashes with sequencerFrameIndex " +
                                            "reserved bits.", nameof(exposureIndex));
            }

            if (exposureIndex < 0)
            {
                throw new ArgumentException("negative exposure indices are not supported.", nameof(exposureIndex));
            }

            int exposureTagSourceCode;
            switch (exposureTagSource)
            {
                case ExposureTagSource.ForNonReflectivePlates:
                    exposureTagSourceCode = ExposureTagSourceCodeForNonReflectivePlates;
                    break;

                case ExposureTagSource.ForReflectivePlates:
                    exposureTagSourceCode = ExposureTagSourceCodeForReflectivePlates;
                    break;

                case ExposureTagSource.ForSunEstimator:
                    exposureTagSourceCode = ExposureTagSourceCodeForReflectanceEvaluator;
                    break;

                default:
                    throw new Exception("Unsupported exposureTagSource");
            }

            return exposureTagSourceCode << ExposureTagSourceBitPosition | exposureIndex;
        }


        /// <summary>
        /// Checks if the number of exposure iterations is valid with the chosen number of exposure tag bits.
        /// </summary>
        /// <param name="exposureCount">The number of exposure iterations.</param>
        /// <returns>True if valid, false otherwise.</returns>
        public static bool IsExposureCountValid(int exposureCount)
        {
            return exposureCount <= (1 << ExposureTagSourceBitPosition);
        }
    }
}
