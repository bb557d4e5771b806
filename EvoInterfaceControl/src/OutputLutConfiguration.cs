/*
 * Builds lookup tables of 1 << dataWidth 16-bit entries that map each input code to an output
 * code. The curve is either identity, the sRGB transfer curve, or a power-law gamma curve. The
 * array-taking constructor copies its input, so later changes to the caller's array do not reach
 * Lut.
 */
using System;

namespace EvoInterfaceControl
{
    class OutputLutConfiguration
    {
        public ushort[] Lut;

        public OutputLutConfiguration(int dataWidth)
        {
            // dataWidth 8 gives 256 entries with Lut[i] = i. Output codes fit a ushort only for
            // dataWidth up to 16.
            Lut = new ushort[1 << dataWidth];
            for (int i = 0; i < Lut.Length; i++)
            {
                Lut[i] = (ushort)i;
            }
        }

        public OutputLutConfiguration(ushort[] lut)
        {
            Lut = new ushort[lut.Length];
            lut.CopyTo(Lut, 0);
        }

        public static OutputLutConfiguration RgbToSRgb(int dataWidth)
        {
            ushort[] lut = new ushort[1 << dataWidth];
            for (int i = 0; i < lut.Length; i++)
            {
                // Since lut.Length is 1 << dataWidth, the argument works out to i itself; the
                // helper then normalises it by the maximum code.
                lut[i] = LinearRgbToSRgb((((double)i / (lut.Length - 1)) * ((1 << dataWidth) - 1)), dataWidth);
            }

            return new OutputLutConfiguration(lut);
        }

        /// <param name="linearRgbColor">Converted value.</param>
        /// <param name="dataWidth">Fit result to dataWidth.</param>
        static ushort LinearRgbToSRgb(double linearRgbColor, int dataWidth)
        {
            int max = (1 << dataWidth) - 1;
            var linearRgbNormalized = linearRgbColor / max;

            if (linearRgbNormalized <= 0)
                return 0;

            double normalizedSRgbColor;
            // sRGB encoding uses a linear segment up to 0.0031308 and a 1/2.4 power curve above
            // it.
            if (linearRgbNormalized <= 0.0031308)
            {
                normalizedSRgbColor = 12.92 * linearRgbNormalized;
            }
            else
            {
                normalizedSRgbColor = 1.055f * Math.Pow(linearRgbNormalized, 1.0 / 2.4) - 0.055f;
            }

            if (normalizedSRgbColor >= 1)
                return (ushort)max;

            // Rounds half up. For dataWidth 8, input 1 normalises to about 0.00392, takes the
            // power branch and maps to 13.
            return (ushort)((normalizedSRgbColor * max) + 0.5);
        }

        public static OutputLutConfiguration FromGamma(double gamma, int dataWidth)
        {
            ushort[] lut = new ushort[1 << dataWidth];
            for (int i = 0; i < lut.Length; i++)
            {
                // The normalised input is raised to gamma, then rescaled and rounded; gamma 2 at
                // dataWidth 8 maps 128 to 64.
                lut[i] = (ushort)Math.Round(Math.Pow((((double)i / (lut.Length - 1))), gamma) * ((1 << dataWidth) - 1));
            }

            return new OutputLutConfiguration(lut);
        }
    }
}
