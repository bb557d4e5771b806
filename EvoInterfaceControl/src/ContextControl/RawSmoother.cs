/*
 * Smooths a raw Bayer image by replacing each interior pixel with a weighted average of its
 * same-colour neighbours, which lie two pixels apart in a 5×5 window. The weights are center, side
 * and corner. Neighbours whose mask byte in needsSpatialCorrection is nonzero are left out of the
 * average, and a pixel whose neighbours are all excluded keeps its own value. The sums are
 * integers with explicit range checks, and the outer two rows and columns are copied from the
 * input unchanged.
 */
using System;
using System.Diagnostics;

namespace EvoInterfaceControl.ContextControl
{
    internal static class RawSmoother
    {
        /// <summary>
        /// All three images must share one size, and each pixel array must hold exactly width ×
        /// height entries; otherwise an exception is thrown.
        /// </summary>
        public static unsafe void Process(Mono16Image inputImageRawBayer16, Mono8Image needsSpatialCorrection, Mono16Image outputImageRawBayer16, double smoothStrength)
        {
            var imageWidth = inputImageRawBayer16.Width;
            var imageHeight = inputImageRawBayer16.Height;

            if (inputImageRawBayer16.Size != needsSpatialCorrection.Size || inputImageRawBayer16.Size != outputImageRawBayer16.Size)
                throw new Exception("Invalid image size.");

            if (inputImageRawBayer16.Pixels.Length != imageWidth * imageHeight ||
                outputImageRawBayer16.Pixels.Length != imageWidth * imageHeight ||
                needsSpatialCorrection.Pixels.Length != imageWidth * imageHeight
                )
                throw new Exception("Invalid image size.");

            // The strength is turned into three integer weights, for the center, the edge-adjacent
            // and the diagonal same-colour neighbours.
            var configuration = RawSmootherConfigurator.ConfigurationFromSmoothStrength(smoothStrength);

            var factor22 = configuration.FactorCenter;
            var factor02 = configuration.FactorSide;
            var factor00 = configuration.FactorCorner;

            fixed (ushort* outputImageRawPixelsPtr = outputImageRawBayer16.Pixels)
            fixed (byte* needSpatialPixelsPtr = needsSpatialCorrection.Pixels)
            {
                var outImage = outputImageRawPixelsPtr;

                var needsFixPtr = needSpatialPixelsPtr;
                // Called by RawBayerProcessor.Process with a 5×5 neighbourhood and its center
                // coordinates. The mask indices below assume that window lies inside the image.
                var processNeighborhoodDelegate = new RawBayerProcessor.ProcessNeighborhood((pixel00, pixel01, pixel02, pixel03, pixel04,
                    pixel10, pixel11, pixel12, pixel13, pixel14,
                    pixel20, pixel21, pixel22, pixel23, pixel24,
                    pixel30, pixel31, pixel32, pixel33, pixel34,
                    pixel40, pixel41, pixel42, pixel43, pixel44,
                    outputCenterX, outputCenterY,
                    centerPixelType) =>
                {
                    var outPixelIndex = outputCenterY * imageWidth + outputCenterX;

                    var centerPixel = pixel22;

                    // Top-left of the 5×5 window: with width 100 and center (10,10), index 1010
                    // gives 808.
                    var index0p0 = outPixelIndex - imageWidth * 2 - 2;
                    // Steps of 2 in x and 2 × width in y keep to pixels of the same Bayer colour
                    // as the center.
                    var index0p2 = index0p0 + 2;
                    var index0p4 = index0p2 + 2;
                    var index2p0 = index0p0 + imageWidth * 2;
                    var index2p2 = index2p0 + 2;
                    var index2p4 = index2p2 + 2;
                    var index4p0 = index0p0 + imageWidth * 4;
                    var index4p2 = index4p0 + 2;
                    var index4p4 = index4p2 + 2;

                    var numerator = 0;
                    var denominator = 0;

                    // A mask byte of 0 means the neighbour is usable; flagged pixels add nothing
                    // to either sum.
                    if (needsFixPtr[index0p0] == 0)
                    {
                        numerator += pixel00 * factor00;
                        denominator += factor00;
                    }

                    if (needsFixPtr[index0p2] == 0)
                    {
                        numerator += pixel02 * factor02;
                        denominator += factor02;
                    }

                    if (needsFixPtr[index0p4] == 0)
                    {
                        numerator += pixel04 * factor00;
                        denominator += factor00;
                    }

                    if (needsFixPtr[index2p0] == 0)
                    {
                        numerator += pixel20 * factor02;
                        denominator += factor02;
                    }

                    if (needsFixPtr[index2p2] == 0)
                    {
                        numerator += pixel22 * factor22;
                        denominator += factor22;
                    }

                    if (needsFixPtr[index2p4] == 0)
                    {
                        numerator += pixel24 * factor02;
                        denominator += factor02;
                    }

                    if (needsFixPtr[index4p0] == 0)
                    {
                        numerator += pixel40 * factor00;
                        denominator += factor00;
                    }

                    if (needsFixPtr[index4p2] == 0)
                    {
                        numerator += pixel42 * factor02;
                        denominator += factor02;
                    }

                    if (needsFixPtr[index4p4] == 0)
                    {
                        numerator += pixel44 * factor00;
                        denominator += factor00;
                    }

                    // Making it round hugely improves the smoothness of the result image, avoiding discrete steps
                    // caused by regular "flooring" that cuts off the remainder of the divided numbers.
                    numerator += denominator >> 1;
                 
                    int result;
                    if (denominator != 0)
                    {
                        // The sums must stay below 2^10 for the weights and 2^26 for the weighted
                        // total; larger values throw.
                        if (denominator >= 1024 || numerator >= 67108864)
                            throw new Exception("Overflow in FPGA");

                        result = numerator / denominator;
                    }
                    else
                    {
                        // A zero denominator with a nonzero numerator means a pixel was counted
                        // without weight, which is treated as an error.
                        if (numerator != 0)
                            throw new Exception("Division by 0!");

                        // Every neighbour is excluded, or carries zero weight, so the original
                        // center value is kept.
                        result = centerPixel;
                    }

                    outImage[outPixelIndex] = (ushort)result;
                });

                RawBayerProcessor.Process(inputImageRawBayer16, processNeighborhoodDelegate);

                // Manually handle border pixels.
                fixed (ushort* inputImageRawPixelsPtr = inputImageRawBayer16.Pixels)
                {
                    // Top two rows and bottom two rows, all written in one pass along the width.
                    var index = 0;
                    var index2 = imageWidth;
                    var index3 = (imageHeight - 2) * imageWidth;
                    var index4 = (imageHeight - 1) * imageWidth;


                    for (var w = 0; w < imageWidth; w++)
                    {
                        outImage[index] = inputImageRawPixelsPtr[index];
                        outImage[index2] = inputImageRawPixelsPtr[index2];
                        outImage[index3] = inputImageRawPixelsPtr[index3];
                        outImage[index4] = inputImageRawPixelsPtr[index4];

                        index++;
                        index2++;
                        index3++;
                        index4++;
                    }

                    // Columns 0, 1, width−2 and width−1, for rows 2 to height−3; the corners are
                    // already done by the row loop.
                    index = 2 * imageWidth;
                    index2 = index + 1;
                    index3 = index + imageWidth - 2;
                    index4 = index3 + 1;

                    for (var h = 2; h < imageHeight - 2; h++)
                    {
                        outImage[index] = inputImageRawPixelsPtr[index];
                        outImage[index2] = inputImageRawPixelsPtr[index2];
                        outImage[index3] = inputImageRawPixelsPtr[index3];
                        outImage[index4] = inputImageRawPixelsPtr[index4];

                        index += imageWidth;
                        index2 += imageWidth;
                        index3 += imageWidth;
                        index4 += imageWidth;
                    }
                }
            }
        }
    }
}
