/*
 * Holds a camera's exposure and gain limits as four values that are set only by the constructors.
 * They are stored exactly as given, and nothing checks that a minimum lies below its maximum.
 */
namespace QualaZo.Common.Objects.PlateReader.Interface
{
    /// <summary>
    /// This class describes the exposure and gain capabilities of a camera
    /// </summary>
    public class ExposureCapabilities
    {
        /// <summary>
        /// Gets the max exposure in milliseconds
        /// </summary>
        public double MaxExposureCapability { get; }

        /// <summary>
        /// Gets the max gain value that can be set. There is not unit for this value.
        /// </summary>
        public double MaxGainCapability { get; }

        /// <summary>
        /// Gets the min exposure in milliseconds
        /// </summary>
        public double MinExposureCapability { get; }

        /// <summary>
        /// Gets the min gain value that can be set. There is not unit for this value.
        /// </summary>
        public double MinGainCapability { get; }

        /// <summary>
        /// The arguments go minimum then maximum, exposure before gain, which differs from the
        /// order the properties are declared in. For example, (1, 33, 0, 24) means exposure from 1
        /// to 33 ms and gain from 0 to 24.
        /// </summary>
        public ExposureCapabilities(double minExposureCapability, double maxExposureCapability, double minGainCapability, double maxGainCapability)
        {
            MinExposureCapability = minExposureCapability;
            MaxExposureCapability = maxExposureCapability;
            MinGainCapability = minGainCapability;
            MaxGainCapability = maxGainCapability;
        }

        /// <summary>
        /// Copies all four limits from another instance. capabilities must not be null, because its
        /// properties are read without a check.
        /// </summary>
        public ExposureCapabilities(ExposureCapabilities capabilities)
        {
            MinExposureCapability = capabilities.MinExposureCapability;
            MaxExposureCapability = capabilities.MaxExposureCapability;
            MinGainCapability = capabilities.MinGainCapability;
            MaxGainCapability = capabilities.MaxGainCapability;
        }
    }
}
