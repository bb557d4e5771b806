/*
 * Holds the coefficients, limits and offsets for converting RGB to YCbCr. The parameterless
 * constructor fills in BT.601 values, and the other constructor takes every value as given without
 * checks.
 */
namespace EvoInterfaceControl
{
    /// <summary>
    /// Conversion factor from RGB to YCbCr color spaces.
    /// </summary>
    public class RgbToYccParameters
    {
        /// <summary>
        /// Conversion from RGB color space to YCbCr.
        /// </summary>
        public readonly double RedLuma;
        public readonly double GreenLuma;
        public readonly double BlueLuma;
        public readonly double RedChromaFactor;
        public readonly double BlueChromaFactor;

        /// <summary>
        /// These are byte fields, so all limits and offsets lie in 0..255.
        /// </summary>
        public readonly byte Clip;
        public readonly byte Clamp;

        public readonly byte YOffset;
        public readonly byte CbCrOffset;

        public RgbToYccParameters(double redLuma, double greenLuma, double blueLuma, double redChromaFactor,
            double blueChromaFactor, byte clip, byte clamp, byte yOffset, byte cbCrOffset)
        {
            RedLuma = redLuma;
            GreenLuma = greenLuma;
            BlueLuma = blueLuma;
            RedChromaFactor = redChromaFactor;
            BlueChromaFactor = blueChromaFactor;
            Clip = clip;
            Clamp = clamp;
            YOffset = yOffset;
            CbCrOffset = cbCrOffset;
        }

        /// <summary>
        /// Default BT.601.
        /// </summary>
        public RgbToYccParameters()
        {
            RedLuma = 0.299;
            BlueLuma = 0.114;
            // Green is derived so the three luma weights sum to 1: 1 - 0.299 - 0.114 = 0.587.
            GreenLuma = 1 - RedLuma - BlueLuma;
            RedChromaFactor = 0.71316;
            BlueChromaFactor = 0.56421;
            Clip = 255;
            Clamp = 0;
            YOffset = 0;
            // The chroma offset sits at the middle of the 0..255 byte range, while luma has no
            // offset.
            CbCrOffset = 128;
        }
    }
}
