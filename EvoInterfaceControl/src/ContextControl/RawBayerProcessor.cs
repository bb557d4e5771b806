/*
 * Runs a caller-supplied callback over every interior pixel of a 16-bit Bayer mosaic, handing it
 * the 5x5 raw neighborhood, the center's coordinates and its color site. Process slides the window
 * across each row so that each input sample is read from the pinned array once per row it appears
 * in. GetPixelType labels the sites by the parity of x and y.
 */
using System;

namespace EvoInterfaceControl.ContextControl
{
    internal static class RawBayerProcessor
    {
        /// <summary>
        /// Numeric values 0 to 3 are fixed explicitly, so callers may use them as indexes.
        /// </summary>
        public enum PixelType { G1 = 0, G2 = 1, R = 2, B = 3 };
        /// <summary>
        /// In each pixelRC parameter, R is the row (0 is two rows above the center) and C is the
        /// column (0 is two columns left). pixel22 is the center, at (outputCenterX, outputCenterY)
        /// in input coordinates.
        /// </summary>
        public delegate void ProcessNeighborhood(
            int pixel00, int pixel01, int pixel02, int pixel03, int pixel04,
            int pixel10, int pixel11, int pixel12, int pixel13, int pixel14,
            int pixel20, int pixel21, int pixel22, int pixel23, int pixel24,
            int pixel30, int pixel31, int pixel32, int pixel33, int pixel34,
            int pixel40, int pixel41, int pixel42, int pixel43, int pixel44,
            int outputCenterX, int outputCenterY,
            PixelType centerPixelType);

        /// <summary>
        /// Pixels within two of any edge get no callback, and images narrower or shorter than 5
        /// give no calls at all. Calls run row by row, left to right.
        /// </summary>
        public static unsafe void Process(Mono16Image inputBayerImageGray16, ProcessNeighborhood processNeighborhood) {
            int inputWidth = inputBayerImageGray16.Width;
            int inputHeight = inputBayerImageGray16.Height;
            // Pixels must be row-major with no padding, because row offsets below are computed as
            // y times width.
            if (inputBayerImageGray16.Pixels.Length != (inputWidth * inputHeight)) {
                throw new Exception("Invalid image size.");
            }

            // Pinning lets the loop index raw pointers without bounds checks, so the range limits
            // on x and y are all that keep reads inside the array.
            fixed (ushort* pInput = inputBayerImageGray16.Pixels) {
                for (int y = 2; y < inputHeight - 2; y++) {
                    int yUpper2 = (y - 2) * inputWidth;
                    int yUpper1 = yUpper2 + inputWidth;
                    int yCenter = yUpper1 + inputWidth;
                    int yLower1 = yCenter + inputWidth;
                    int yLower2 = yLower1 + inputWidth;
                    // Preloads columns 0 to 3 of the five rows. Each offset is post-incremented,
                    // so it ends up pointing at column 4, which the inner loop reads.
                    int pixel00 = pInput[yUpper2++];
                    int pixel10 = pInput[yUpper1++];
                    int pixel20 = pInput[yCenter++];
                    int pixel30 = pInput[yLower1++];
                    int pixel40 = pInput[yLower2++];
                    int pixel01 = pInput[yUpper2++];
                    int pixel11 = pInput[yUpper1++];
                    int pixel21 = pInput[yCenter++];
                    int pixel31 = pInput[yLower1++];
                    int pixel41 = pInput[yLower2++];
                    int pixel02 = pInput[yUpper2++];
                    int pixel12 = pInput[yUpper1++];
                    int pixel22 = pInput[yCenter++];
                    int pixel32 = pInput[yLower1++];
                    int pixel42 = pInput[yLower2++];
                    int pixel03 = pInput[yUpper2++];
                    int pixel13 = pInput[yUpper1++];
                    int pixel23 = pInput[yCenter++];
                    int pixel33 = pInput[yLower1++];
                    int pixel43 = pInput[yLower2++];
                    for (int x = 2; x < inputWidth - 2; x++) {
                        // Reads only the new right-hand column, x + 2, for the current window.
                        int pixel04 = pInput[yUpper2++];
                        int pixel14 = pInput[yUpper1++];
                        int pixel24 = pInput[yCenter++];
                        int pixel34 = pInput[yLower1++];
                        int pixel44 = pInput[yLower2++];
                        PixelType centerPixelType = GetPixelType(x, y);
                        processNeighborhood(
                            pixel00, pixel01, pixel02, pixel03, pixel04,
                            pixel10, pixel11, pixel12, pixel13, pixel14,
                            pixel20, pixel21, pixel22, pixel23, pixel24,
                            pixel30, pixel31, pixel32, pixel33, pixel34,
                            pixel40, pixel41, pixel42, pixel43, pixel44,
                            x, y,
                            centerPixelType);
                        // Shifts the window one column left so the next x reuses 20 of the 25
                        // values.
                        pixel00 = pixel01;
                        pixel01 = pixel02;
                        pixel02 = pixel03;
                        pixel03 = pixel04;
                        pixel10 = pixel11;
                        pixel11 = pixel12;
                        pixel12 = pixel13;
                        pixel13 = pixel14;
                        pixel20 = pixel21;
                        pixel21 = pixel22;
                        pixel22 = pixel23;
                        pixel23 = pixel24;
                        pixel30 = pixel31;
                        pixel31 = pixel32;
                        pixel32 = pixel33;
                        pixel33 = pixel34;
                        pixel40 = pixel41;
                        pixel41 = pixel42;
                        pixel42 = pixel43;
                        pixel43 = pixel44;
                    }
                }
            }
        }

        /// <summary>
        /// Even rows alternate G2 and R, odd rows alternate B and G1. For example, (3, 2) gives R
        /// and (3, 3) gives G1.
        /// </summary>
        private static PixelType GetPixelType(int x, int y) {
            if ((y % 2) == 0) {
                if ((x % 2) != 0) {
                    return PixelType.R;
                }
                else {
                    return PixelType.G2;
                }
            }
            else {
                if ((x % 2) != 0) {
                    return PixelType.G1;
                }
                else {
                    return PixelType.B;
                }
            }
        }
    }
}
