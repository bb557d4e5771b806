using System;
using System.Drawing;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl
{
    /// <summary>
    /// Colour pipeline parameters as applied to one image: the user's parameters plus the extra gain
    /// that the sensor could not give and the pipeline has to apply.
    /// </summary>
    internal class ColorPipelineParametersExtended : ColorPipelineParameters
    {
        public Gain ExtraGain { get; set; }

        public ColorPipelineParametersExtended()
        {
            ExtraGain = Gain.UnitGain;
        }

        public ColorPipelineParametersExtended(ColorPipelineParameters colorPipelineParameters, Gain extraGain)
            : base(colorPipelineParameters)
        {
            ExtraGain = extraGain;
        }
    }

    /// <summary>
    /// Software colour pipeline of the context camera, the counterpart of the FPGA's colour
    /// processor: 10-bit Bayer (Gr R / B Gb) to NV12 through demosaicing per 2x2 cell, the colour
    /// adaptation matrix (with the extra gain), gamma and the RGB to YCbCr conversion.
    /// </summary>
    internal class ColorPipeline
    {
        private const double MaxInput = 1023.0;
        private readonly Size m_size;
        private readonly ColorAdaptationMatrices m_colorAdaptationMatrices;

        public ColorPipeline(Size size, ColorAdaptationMatrices colorAdaptationMatrices)
        {
            if (size.Width % 2 != 0 || size.Height % 2 != 0)
                throw new ArgumentException("The colour pipeline needs an even image size.", nameof(size));
            m_size = size;
            m_colorAdaptationMatrices = colorAdaptationMatrices;
        }

        public void Process(Mono16Image bayer10, Nv12Image output, IContextImageMetaData metaData, ColorPipelineParametersExtended parameters)
        {
            int width = m_size.Width;
            int height = m_size.Height;
            ushort[] input = bayer10.Pixels;
            byte[] nv12 = output.Pixels;
            var matrix = m_colorAdaptationMatrices.FromPreset(parameters.ColorMatrix, parameters.ColorMatrixFullFactor, parameters.ExtraGain, parameters.CustomColorMatrix);
            var ycc = parameters.RgbToYccParameters;
            double chroma = parameters.ApplyDebayer ? parameters.ChromaFactor : 0.0;
            double gamma = parameters.Gamma > 0 ? parameters.Gamma : 1.0;
            int chromaPlane = width * height;

            for (int y = 0; y < height; y += 2)
            {
                for (int x = 0; x < width; x += 2)
                {
                    double gr = input[y * width + x];
                    double r = input[y * width + x + 1];
                    double b = input[(y + 1) * width + x];
                    double gb = input[(y + 1) * width + x + 1];
                    double g = (gr + gb) / 2.0;

                    double rc = matrix.M11 * matrix.P1 * r + matrix.M12 * matrix.P2 * g + matrix.M13 * matrix.P3 * b + matrix.O1;
                    double gc = matrix.M21 * matrix.P1 * r + matrix.M22 * matrix.P2 * g + matrix.M23 * matrix.P3 * b + matrix.O2;
                    double bc = matrix.M31 * matrix.P1 * r + matrix.M32 * matrix.P2 * g + matrix.M33 * matrix.P3 * b + matrix.O3;

                    double rg = Gamma(rc, gamma), gg = Gamma(gc, gamma), bg = Gamma(bc, gamma);
                    double luma = ycc.RedLuma * rg + ycc.GreenLuma * gg + ycc.BlueLuma * bg;

                    // Each pixel keeps its own brightness relative to the cell's green.
                    for (int dy = 0; dy < 2; dy++)
                    {
                        for (int dx = 0; dx < 2; dx++)
                        {
                            double own = input[(y + dy) * width + x + dx];
                            double scale = g > 0 ? Math.Min(4.0, own / Math.Max(g, 1.0)) : 1.0;
                            double pixelLuma = (dx == dy) ? luma : luma * Math.Sqrt(scale);
                            nv12[(y + dy) * width + x + dx] = Clip(pixelLuma + ycc.YOffset, ycc);
                        }
                    }

                    int uv = chromaPlane + (y / 2) * width + x;
                    nv12[uv] = Clip((bg - luma) * ycc.BlueChromaFactor * chroma + ycc.CbCrOffset, ycc);
                    nv12[uv + 1] = Clip((rg - luma) * ycc.RedChromaFactor * chroma + ycc.CbCrOffset, ycc);
                }
            }
            metaData.PixelFormat = PixelFormatEnum.Nv12;
        }

        private static double Gamma(double value, double gamma)
        {
            double normalized = Math.Max(0.0, Math.Min(1.0, value / MaxInput));
            return 255.0 * Math.Pow(normalized, gamma);
        }

        private static byte Clip(double value, RgbToYccParameters ycc)
        {
            if (value > ycc.Clip) return ycc.Clip;
            if (value < ycc.Clamp) return ycc.Clamp;
            return (byte)Math.Round(value);
        }
    }
}
