/*
 * Builds a per-pixel fixed pattern noise offset map for an 8-bit Bayer sensor from a series of
 * calibration images and publishes it in compressed form. Each AddImage call corrects the new raw
 * image with the offsets gathered so far, smooths it with a 21x21 box filter per Bayer plane, and
 * blends each pixel's difference from that local average into a running offset, weighted by a
 * per-pixel contribution count. Offsets are stored normalized to a 20 dB reference gain and
 * rescaled to each image's gain. Callers pass shouldPerformFinalProcessing as false until the last
 * image; that final call compresses the offsets, lets OffsetTweaker adjust the 8-bit codes and
 * raises CalibrationDataReady. OffsetTweaker pushes one code to the zero entry wherever a
 * same-colour 3x3 neighbourhood has codes on only one side of it.
 */
using System;
using System.Drawing;
using Lantedor.CameraExposureUtilities;
using EvoInterfaceControl.Utilities;

namespace EvoInterfaceControl.ContextControl
{
    internal class OffsetEstimator : IOffsetEstimator
    {
        /// <summary>
        /// Forgetting step: bright pixels lower counts above 18 by 2 per image, and a pixel marked
        /// clipped loses 2 per valid image until its offset can be replaced.
        /// </summary>
        private const int ContributionCountDecrementForForgetOldCalibration = 2;

        /// <summary>
        /// Corrected and smoothed images hold raw values shifted left by 8, so raw 100 is stored as
        /// 25600; offsets carry 4 more bits, a shift of 12.
        /// </summary>
        private const int CorrectedPixelShift = 8;

        private readonly Mono8Image m_compressedOffsets;

        /// <summary>
        /// Weight of each pixel's running offset average; it persists across AddImage calls and is
        /// capped at 255.
        /// </summary>
        private readonly Mono8Image m_contributionCounts;

        private readonly Mono16Image m_correctedCalibrationImage;

        /// <summary>
        /// Offsets at the reference gain in units of 1/4096 of a raw code, positive when the pixel
        /// reads above its local average; int.MinValue and int.MaxValue mark pixels last seen at
        /// raw 0 or raw 255.
        /// </summary>
        private readonly Mono32Image m_offsets;

        private readonly Mono16Image m_smoothedCorrectedCalibrationImage;

        /// <summary>
        /// Cap for the counts, and also the raw value from which an 8-bit pixel is treated as
        /// clipped high.
        /// </summary>
        private const int MaxContributionCount = 255;

        /// <summary>
        /// Weight one image adds to each pixel it updates.
        /// </summary>
        private const int MaxContributionCountForOneImage = 16;

        private static readonly Gain s_ReferenceGain;

        /// <summary>
        /// Shared by all instances and cycled through 0 to 25, so debug folders are reused after 26
        /// saves.
        /// </summary>
        private static int s_saveForDebugIndex;

        /// <summary>
        /// Stays int.MaxValue until a closed-iris image sets it; until then smoothed minus black
        /// level is hugely negative, so every pixel of an open-iris image contributes.
        /// </summary>
        private int m_blackLevel = int.MaxValue;

        /// <summary>
        /// Kept between final passes; cleared on a closed-iris final call so the next
        /// FinalProcessing builds it again from the current offsets.
        /// </summary>
        private OffsetCompressor m_offsetCompressor;

        /// <summary>
        /// Last image passed to AddImage, kept only for the debug PNGs.
        /// </summary>
        private Mono8Image m_uncorrectedImage;

        public event Action<FixedPatternNoiseCalibrationData> CalibrationDataReady;

        /// <summary>
        /// Allocates every working image at the input size; the checks reject pixel element types
        /// too narrow for the values written here, such as 255 shifted by 8, 65280, in the 16-bit
        /// images.
        /// </summary>
        public OffsetEstimator(Size inputImageSize)
        {
            this.m_correctedCalibrationImage = new Mono16Image(inputImageSize);
            this.m_smoothedCorrectedCalibrationImage = new Mono16Image(inputImageSize);
            this.m_compressedOffsets = new Mono8Image(inputImageSize);
            this.m_offsets = new Mono32Image(inputImageSize);
            this.m_contributionCounts = new Mono8Image(inputImageSize);

            if (OffsetEstimator.GetMaxValueOf(this.m_offsets.Pixels.GetType().GetElementType()) < 532684800L)
            {
                throw new Exception("Will overflow");
            }

            if (OffsetEstimator.GetMaxValueOf(this.m_correctedCalibrationImage.Pixels.GetType().GetElementType()) < (255 << OffsetEstimator.CorrectedPixelShift))
            {
                throw new Exception("Will overflow");
            }

            if (OffsetEstimator.GetMaxValueOf(this.m_smoothedCorrectedCalibrationImage.Pixels.GetType().GetElementType()) < (255 << OffsetEstimator.CorrectedPixelShift))
            {
                throw new Exception("Will overflow");
            }

            if (OffsetEstimator.GetMaxValueOf(this.m_contributionCounts.Pixels.GetType().GetElementType()) < OffsetEstimator.MaxContributionCount)
            {
                throw new Exception("Will overflow");
            }
        }

        public unsafe void AddImage(Mono8Image uncorrectedImage, Gain gain, bool isImageWithClosedIris, bool shouldPerformFinalProcessing, bool shouldSaveForDebug)
        {
            Log.LogDebug("Starting fixed pattern noise offset calibration.");

            if (uncorrectedImage.Size != this.m_offsets.Size)
            {
                throw new Exception("Unexpected image size.");
            }

            // Total pixel count, not row width: every image is walked as one flat array of equal
            // length.
            int width = uncorrectedImage.Pixels.Length;
            // Asking for a debug save creates, and first empties, a numbered folder even when
            // final processing is skipped.
            var directoryForDebugSave = shouldSaveForDebug ? OffsetEstimator.CreateDirectoryForDebugSave() : null;
            this.m_uncorrectedImage = uncorrectedImage;

            // Order matters: the image is corrected with the offsets from earlier images before
            // smoothing, so the local average is taken with known offsets already removed, and the
            // loop then compares each raw pixel against it.
            OffsetEstimator.CorrectCalibrationImage(uncorrectedImage, this.m_correctedCalibrationImage, this.m_offsets, gain);
            OffsetEstimator.SmoothCalibrationImage(this.m_correctedCalibrationImage, this.m_smoothedCorrectedCalibrationImage);

            if (isImageWithClosedIris)
            {
                // Black level is the darkest smoothed value; 65535, which marks windows without
                // enough valid samples, cannot lower it.
                this.m_blackLevel = OffsetEstimator.MinOfImage(this.m_smoothedCorrectedCalibrationImage);
            }

            double gainScaleFactorForSubtract = gain.ScaleFactor / OffsetEstimator.s_ReferenceGain.ScaleFactor;
            double ratioForSubtract = 1.0 / gainScaleFactorForSubtract;
            // Offsets are stored at the reference gain, so measured differences are divided by
            // gain over reference; a gain ScaleFactor twice the reference's gives 512 here.
            int ratioForSubtractQ10 = (int)Math.Round(ratioForSubtract * (1 << 10));

            fixed (byte* uncorrectedImagePixels = uncorrectedImage.Pixels)
            {
                fixed (byte* contributionCountsPixels = this.m_contributionCounts.Pixels)
                {
                    fixed (ushort* smoothedCorrectedCalibrationImagePixels = this.m_smoothedCorrectedCalibrationImage.Pixels)
                    {
                        fixed (int* offsetPixels = this.m_offsets.Pixels)
                        {
                            for (int i = 0; i < width; ++i)
                            {
                                // Smooth calibration image has over 10 bits dynamic range.
                                ushort smoothedCorrectedPixel = smoothedCorrectedCalibrationImagePixels[i];
                                int existingContributionCount = contributionCountsPixels[i];

                                int contribution = OffsetEstimator.CalculateContribution(smoothedCorrectedPixel, this.m_blackLevel, isImageWithClosedIris);

                                // Contribution 0 means the pixel is too bright relative to the
                                // black level to measure; its offset is kept and only counts above
                                // 18 drop by 2, so 20 becomes 18 and then stays.
                                if (contribution <= 0)
                                {
                                    if (existingContributionCount > OffsetEstimator.MaxContributionCountForOneImage + OffsetEstimator.ContributionCountDecrementForForgetOldCalibration)
                                    {
                                        contributionCountsPixels[i] = (byte)(existingContributionCount - OffsetEstimator.ContributionCountDecrementForForgetOldCalibration);
                                    }

                                    continue;
                                }

                                byte uncorrectedPixel = uncorrectedImagePixels[i];
                                int existingOffset = offsetPixels[i];
                                int newContributionCount;
                                int newOffset;
                                // Clipped raw values carry no usable difference, so the pixel gets
                                // a marker instead of an offset.
                                if (uncorrectedPixel <= 0 || (uncorrectedPixel >= OffsetEstimator.MaxContributionCount))
                                {
                                    newOffset = uncorrectedPixel <= 0 ? int.MinValue : int.MaxValue;
                                    // A first or changed clipping marker restarts the weight at
                                    // 16; repeating the same marker adds 16 per image up to 255.
                                    if (existingOffset != newOffset)
                                    {
                                        newContributionCount = OffsetEstimator.MaxContributionCountForOneImage;
                                    }
                                    else
                                    {
                                        newContributionCount = existingContributionCount + contribution;
                                        if (newContributionCount > OffsetEstimator.MaxContributionCount)
                                        {
                                            newContributionCount = OffsetEstimator.MaxContributionCount;
                                        }
                                    }
                                }
                                else
                                {
                                    // Both terms are brought to the offset scale: raw 100 becomes
                                    // 409600 and smoothed 25344 becomes 405504, so the difference
                                    // is 4096, one raw code.
                                    int existingCorrectedValue = uncorrectedPixel << (OffsetEstimator.CorrectedPixelShift + 4);
                                    int smoothedCorrectedPixelLeftShifted = smoothedCorrectedPixel << 4;
                                    int diffForSubtract = existingCorrectedValue - smoothedCorrectedPixelLeftShifted;
                                    // Rescaled to the reference gain in Q10: at ratio 512 a
                                    // difference of 4096 becomes 2048.
                                    int diffForSubtractWithRatio = (diffForSubtract * ratioForSubtractQ10) >> 10;

                                    if (!(existingOffset <= int.MinValue || (existingOffset >= int.MaxValue)))
                                    {
                                        // Add new contribution to existing offset
                                        if (existingContributionCount + contribution > OffsetEstimator.MaxContributionCount)
                                        {
                                            existingContributionCount = OffsetEstimator.MaxContributionCount - contribution;
                                        }

                                        newContributionCount = existingContributionCount + contribution;
                                        // Integer weighted mean: offset 1000 at weight 16 with a
                                        // new difference 2000 at weight 16 gives 1500 at weight
                                        // 32.
                                        newOffset = ((diffForSubtractWithRatio * contribution) + (existingOffset * existingContributionCount)) / newContributionCount;
                                    }
                                    else
                                    {
                                        // A pixel marked clipped needs several valid images before
                                        // its offset is replaced: from weight 16 it drops by 2
                                        // each time and is replaced on the eighth.
                                        newContributionCount = existingContributionCount - OffsetEstimator.ContributionCountDecrementForForgetOldCalibration;
                                        if (newContributionCount <= 0)
                                        {
                                            // Forget old contribution
                                            newContributionCount = contribution;
                                            newOffset = diffForSubtractWithRatio;
                                        }
                                        else
                                        {
                                            // Do not change the sign of offset
                                            newOffset = existingOffset;
                                        }
                                    }
                                }

                                offsetPixels[i] = newOffset;
                                // Every path keeps the count within 1 to 255, so the byte cast
                                // does not wrap.
                                contributionCountsPixels[i] = (byte)newContributionCount;
                            }
                        }
                    }
                }
            }

            // Intermediate images stop here: offsets and counts are updated but nothing is
            // compressed or published.
            if (!shouldPerformFinalProcessing)
            {
                this.SaveInternalImagesForDebug(directoryForDebugSave);

                Log.LogDebug("Finished fixed pattern noise offset calibration. Skipping final processing.");

                return;
            }

            // A closed-iris final image discards the cached compressor so it is rebuilt for the
            // new offsets; other final calls reuse the previous one.
            if (isImageWithClosedIris)
            {
                this.m_offsetCompressor = null;
            }

            this.FinalProcessing(directoryForDebugSave);
        }

        /// <summary>
        /// Writes the current state to a new numbered folder regardless of AddImage's debug flag.
        /// </summary>
        public void SaveInternalImagesForDebug()
        {
            this.SaveInternalImagesForDebug(OffsetEstimator.CreateDirectoryForDebugSave());
        }

        /// <summary>
        /// Closed-iris images update every pixel; open-iris ones only pixels at most 768 above the
        /// black level, e.g. black 2560 with smoothed 3300 gives 740 and weight 16, while 3400
        /// gives 840 and weight 0.
        /// </summary>
        private static int CalculateContribution(ushort smoothedCorrectedPixel, int blackLevel, bool isImageWithClosedIris)
        {
            if (isImageWithClosedIris)
            {
                return OffsetEstimator.MaxContributionCountForOneImage;
            }

            int subtractedValue = smoothedCorrectedPixel - blackLevel;

            if (subtractedValue <= 768)
            {
                return OffsetEstimator.MaxContributionCountForOneImage;
            }

            return 0;
        }

        /// <summary>
        /// Produces raw pixels shifted by 8 minus their current offset rescaled to this image's
        /// gain, clamped to 0..65535; raw 0 maps to 0 and raw 255 to 65535 so the smoother ignores
        /// them.
        /// </summary>
        private static unsafe void CorrectCalibrationImage(Mono8Image uncorrectedCalibrationImage, Mono16Image correctedCalibrationImage, Mono32Image offsets, Gain gain)
        {
            int width = uncorrectedCalibrationImage.Pixels.Length;
            if (uncorrectedCalibrationImage.Pixels.Length != width || offsets.Pixels.Length != width)
            {
                throw new ArgumentException("All lengths should match.");
            }

            double gainScaleFactor = gain.ScaleFactor / OffsetEstimator.s_ReferenceGain.ScaleFactor;
            // Inverse of the scaling in AddImage: a gain twice the reference gives 2048, doubling
            // stored offsets.
            int gainScaleFactorQ10 = (int)Math.Round(gainScaleFactor * (1 << 10));

            fixed (byte* uncorrectedCalibrationImagePixels = uncorrectedCalibrationImage.Pixels)
            {
                fixed (ushort* correctedCalibrationImagePixels = correctedCalibrationImage.Pixels)
                {
                    fixed (int* offsetPixels = offsets.Pixels)
                    {
                        for (int i = 0; i < width; ++i)
                        {
                            // 12 bits dynamic range.
                            int offset = offsetPixels[i];
                            // Clipping markers subtract nothing; other offsets are negated before
                            // scaling, so a positive offset lowers the pixel.
                            int subtract = (offset <= int.MinValue || offset >= int.MaxValue) ? 0 : -offset * gainScaleFactorQ10 >> 10;
                            byte uncorrectedPixel = uncorrectedCalibrationImagePixels[i];
                            int calibrationValue;

                            if (uncorrectedPixel > 0 && ((uncorrectedPixel < OffsetEstimator.MaxContributionCount)))
                            {
                                // Correct and use the extra 4 bits to increase precision
                                subtract = subtract >> 4;
                                // Example at the reference gain: offset 4096 gives subtract -4096,
                                // then -256, so raw 100 becomes 25600 - 256 = 25344.
                                calibrationValue = (uncorrectedPixel << OffsetEstimator.CorrectedPixelShift) + subtract;

                                // A value clamped to 0 or 65535 is then also skipped by the
                                // smoother like a clipped pixel.
                                if (calibrationValue < 0)
                                {
                                    calibrationValue = 0;
                                }

                                if (calibrationValue > ushort.MaxValue)
                                {
                                    calibrationValue = ushort.MaxValue;
                                }
                            }
                            else
                            {
                                // Give invalid corrected value for saturated values
                                calibrationValue = uncorrectedPixel == 0 ? 0 : ushort.MaxValue;
                            }

                            correctedCalibrationImagePixels[i] = (ushort)calibrationValue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the first existing root among E: and D:, falling back to C:, and returns an emptied
        /// Logs\FixedPatternNoiseCalibrationImages\&lt;index&gt; folder beneath it.
        /// </summary>
        private static string CreateDirectoryForDebugSave()
        {
            var directory = "E:\\";
            if (!System.IO.Directory.Exists(directory))
            {
                directory = "D:\\";
            }

            if (!System.IO.Directory.Exists(directory))
            {
                directory = "C:\\";
            }

            var directoryForDebugSave = System.IO.Path.Combine(directory, "Logs", "FixedPatternNoiseCalibrationImages", OffsetEstimator.s_saveForDebugIndex.ToString());
            ++OffsetEstimator.s_saveForDebugIndex;
            if (OffsetEstimator.s_saveForDebugIndex > 25)
            {
                OffsetEstimator.s_saveForDebugIndex = 0;
            }

            // A folder left from an earlier cycle with the same index is removed with its
            // contents.
            if (System.IO.Directory.Exists(directoryForDebugSave))
            {
                System.IO.Directory.Delete(directoryForDebugSave, true);
            }

            System.IO.Directory.CreateDirectory(directoryForDebugSave);
            return directoryForDebugSave;
        }

        private void FinalProcessing(string directoryForDebugSave)
        {
            var referenceGain = OffsetEstimator.s_ReferenceGain;

            if (this.m_offsetCompressor == null)
            {
                // Built from the current offsets and the reference gain.
                this.m_offsetCompressor = OffsetCompressorCalculator.Calculate(this.m_offsets, referenceGain);
            }

            // Covers a null result from the calculator.
            if (this.m_offsetCompressor == null)
            {
                throw new Exception("OffsetCompressor has not been calculated yet.");
            }

            // Compression and the tweak both write m_compressedOffsets; the calibration data then
            // receives it together with the full-precision offsets and the LUT that decodes the
            // codes.
            this.m_offsetCompressor.Compress(this.m_offsets, this.m_compressedOffsets);
            OffsetTweaker.Tweak(this.m_compressedOffsets, this.m_offsetCompressor.DecompressionLut);
            var calibrationData = new FixedPatternNoiseCalibrationData(
                this.m_offsets,
                this.m_compressedOffsets,
                this.m_offsetCompressor.DecompressionLut,
                referenceGain,
                this.m_offsetCompressor.ReferenceGainForUncompressed);

            this.SaveInternalImagesForDebug(directoryForDebugSave);

            Log.LogDebug("Finished fixed pattern noise offset calibration.");

            // Handlers run synchronously, before AddImage returns.
            this.CalibrationDataReady?.Invoke(calibrationData);

            Log.LogDebug("Calibration has been propagated.");
        }

        /// <summary>
        /// Only the three element types the images use are handled; any other type throws, so
        /// changing an image's pixel type needs a case here.
        /// </summary>
        private static long GetMaxValueOf(Type type)
        {
            if (type == typeof(int))
            {
                return int.MaxValue;
            }

            if (type == typeof(ushort))
            {
                return ushort.MaxValue;
            }

            if (type == typeof(byte))
            {
                return byte.MaxValue;
            }

            throw new Exception("Please update above code for other types.");
        }

        /// <summary>
        /// Returns 65535 for an empty image or one holding only 65535.
        /// </summary>
        private static unsafe ushort MinOfImage(Mono16Image pixels)
        {
            ushort minValue = ushort.MaxValue;

            fixed (ushort* imagePixels = pixels.Pixels)
            {
                int pixelCount = pixels.Pixels.Length;
                for (int i = 0; i < pixelCount; ++i)
                {
                    ushort pixelValue = imagePixels[i];

                    if (pixelValue < minValue)
                    {
                        minValue = pixelValue;
                    }
                }
            }

            return minValue;
        }

        private void SaveInternalImagesForDebug(string directory)
        {
            if (directory == null)
            {
                return;
            }

            ImageSavingDebug.Save(System.IO.Path.Combine(directory, "uncorrected.png"), this.m_uncorrectedImage);
            ImageSavingDebug.Save(System.IO.Path.Combine(directory, "corrected.png"), this.m_correctedCalibrationImage, OffsetEstimator.CorrectedPixelShift);
            ImageSavingDebug.Save(System.IO.Path.Combine(directory, "smoothed.png"), this.m_smoothedCorrectedCalibrationImage, OffsetEstimator.CorrectedPixelShift);
            ImageSavingDebug.Save(System.IO.Path.Combine(directory, "offset.png"), this.m_offsets, 12, 128);
            ImageSavingDebug.Save(System.IO.Path.Combine(directory, "contributionCounts.png"), this.m_contributionCounts);
            ImageSavingDebug.Save(System.IO.Path.Combine(directory, "compressedOffsets.png"), this.m_compressedOffsets);
        }

        /// <summary>
        /// Box filter per Bayer plane: each pixel gets the mean of the valid same-colour samples,
        /// values strictly between 0 and 65535, in a 21 by 21 grid with step 2 spanning 41 pixels
        /// each way; running column sums keep the cost independent of the window size.
        /// </summary>
        private static unsafe void SmoothCalibrationImage(Mono16Image correctedCalibrationImage, Mono16Image smoothedCorrectedCalibrationImage)
        {
            int width = correctedCalibrationImage.Width;
            int height = correctedCalibrationImage.Height;

            if (correctedCalibrationImage.Pixels.Length != width * height || smoothedCorrectedCalibrationImage.Pixels.Length != width * height)
            {
                throw new ArgumentException("Unexpected size or pixels length.");
            }

            // The window sum of 441 samples of the largest element value must fit in an int.
            if ((OffsetEstimator.GetMaxValueOf(correctedCalibrationImage.Pixels.GetType().GetElementType()) * 21 * 21) > int.MaxValue)
            {
                throw new Exception("Can overflow.");
            }

            // Reused by the four Bayer phases; each phase touches only its own columns.
            var columnSum = new int[width];
            var columnCount = new int[width];

            fixed (ushort* correctedCalibrationImagePixels = correctedCalibrationImage.Pixels)
            {
                fixed (ushort* smoothedCorrectedCalibrationImagePixels = smoothedCorrectedCalibrationImage.Pixels)
                {
                    // Sliding window average filter (21x21), taking into account Bayer color filter array
                    for (int bayerStepY = 0; bayerStepY < 2; ++bayerStepY)
                    {
                        for (int bayerStepX = 0; bayerStepX < 2; ++bayerStepX)
                        {
                            // Seeds each column of this phase with the first 21 same-colour rows,
                            // bayerStepY to bayerStepY + 40.
                            for (int x = bayerStepX; x < width; x += 2)
                            {
                                int sum = 0;
                                int count = 0;

                                int y = bayerStepY;
                                for (int i = 0; i < 21; ++i)
                                {
                                    int value = correctedCalibrationImagePixels[(y * width) + x];

                                    if (0 < value && value < 65535)
                                    {
                                        sum += value;
                                        ++count;
                                    }

                                    y += 2;
                                }

                                columnSum[x] = sum;
                                columnCount[x] = count;
                            }

                            for (int y = bayerStepY; y < height; y += 2)
                            {
                                // The column window slides only once it can be centred: for row y
                                // it drops row y - 22 and adds row y + 20, covering y - 20 to y +
                                // 20; rows near the top or bottom reuse the first or last full
                                // window.
                                int y1 = y - 22;
                                int y2 = y1 + (21 * 2);
                                if (y1 >= 0 && y2 < height)
                                {
                                    for (int x = bayerStepX; x < width; x += 2)
                                    {
                                        ushort value1 = correctedCalibrationImagePixels[(y1 * width) + x];
                                        ushort value2 = correctedCalibrationImagePixels[(y2 * width) + x];

                                        if (0 < value1 && value1 < 65535)
                                        {
                                            columnSum[x] -= value1;
                                            --columnCount[x];
                                        }

                                        if (0 < value2 && value2 < 65535)
                                        {
                                            columnSum[x] += value2;
                                            ++columnCount[x];
                                        }
                                    }
                                }

                                // Re-summed from the column sums at each row start, then slid
                                // along x the same way, held at the left and right edges.
                                int windowSum = 0;
                                int windowCount = 0;

                                int x0 = bayerStepX;
                                for (int i = 0; i < 21; ++i)
                                {
                                    windowSum += columnSum[x0];
                                    windowCount += columnCount[x0];
                                    x0 += 2;
                                }

                                for (int x = bayerStepX; x < width; x += 2)
                                {
                                    int x1 = x - 22;
                                    int x2 = x1 + (21 * 2);
                                    if (x1 >= 0 && x2 < width)
                                    {
                                        windowSum -= columnSum[x1];
                                        windowSum += columnSum[x2];

                                        windowCount -= columnCount[x1];
                                        windowCount += columnCount[x2];
                                    }

                                    int average;
                                    // At least 331 of 441 samples must be valid; with 120 clipped
                                    // samples only 321 remain and the pixel gets 65535, meaning no
                                    // estimate.
                                    if (windowCount > 330)
                                    {
                                        average = windowSum / windowCount;
                                    }
                                    else
                                    {
                                        // default
                                        average = ushort.MaxValue;
                                    }

                                    smoothedCorrectedCalibrationImagePixels[(y * width) + x] = (ushort)average;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the 20 dB reference gain to which stored offsets are normalized.
        /// </summary>
        static OffsetEstimator()
        {
            s_ReferenceGain = Gain.FromDecibels(20);
        }
    }

    internal static class OffsetTweaker
    {
        /// <summary>
        /// Codes up to startIndex decode to zero or above and codes from startIndex on decode to
        /// zero or below; the zero code itself counts on both sides.
        /// </summary>
        public static void Tweak(Mono8Image compressedOffsets, short[] decompressionLut)
        {
            // With several zero entries the first one is used.
            int startIndex = Array.FindIndex(decompressionLut, lutEntry => lutEntry == 0);

            if (startIndex < 0)
            {
                throw new Exception("One decompresseionLut entry should be 0.");
            }

            // Only signs are checked: entries before the zero must be non-negative and entries
            // after it non-positive.
            for (int i = 0; i < startIndex; ++i)
            {
                if (decompressionLut[i] < 0)
                {
                    throw new Exception("decompressionLut should be in descending order.");
                }
            }

            for (int i = startIndex + 1; i < decompressionLut.Length; ++i)
            {
                if (decompressionLut[i] > 0)
                {
                    throw new Exception("decompressionLut should be in descending order.");
                }
            }

            // A two-pixel border is skipped so the same-colour neighbours at ±2 stay inside the
            // image; changes are made in place, so later neighbourhoods see them.
            for (int y = 2; y < ((compressedOffsets.Height - 2)); ++y)
            {
                for (int x = 2; x < ((compressedOffsets.Width - 2)); ++x)
                {
                    int withPositiveOffsetCount = 0;
                    int withNegativeOffsetCount = 0;

                    for (int dy = -2; dy <= 2; dy += 2)
                    {
                        for (int dx = -2; dx <= 2; dx += 2)
                        {
                            var offsetToCheck = compressedOffsets[x + dx, y + dy];
                            // Code 15 is left out of both counts and is not chosen for rewriting.
                            if (offsetToCheck != 15)
                            {
                                if (offsetToCheck >= startIndex)
                                {
                                    ++withNegativeOffsetCount;
                                }

                                if (offsetToCheck <= startIndex)
                                {
                                    ++withPositiveOffsetCount;
                                }
                            }
                        }
                    }

                    // No code on the positive side: the lowest code, the one nearest the zero
                    // entry, becomes the zero code; with startIndex 7 and codes 9 to 13, the first
                    // 9 in scan order becomes 7.
                    if (withPositiveOffsetCount == 0)
                    {
                        int bestDx = 0;
                        int bestDy = 0;
                        int minValue = int.MaxValue;
                        for (int dy = -2; dy <= 2; dy += 2)
                        {
                            for (int dx = -2; dx <= 2; dx += 2)
                            {
                                var offsetToCheck = compressedOffsets[x + dx, y + dy];
                                if (offsetToCheck != 15 && offsetToCheck < minValue)
                                {
                                    minValue = offsetToCheck;
                                    bestDx = dx;
                                    bestDy = dy;
                                }
                            }
                        }

                        // Skipped when every neighbour holds code 15.
                        if (minValue < int.MaxValue)
                        {
                            compressedOffsets[x + bestDx, y + bestDy] = (byte)startIndex;
                        }
                    }

                    // Mirror case: no code on the negative side, so the highest code, the nearest
                    // below the zero entry, becomes the zero code.
                    if (withNegativeOffsetCount == 0)
                    {
                        int bestDx = 0;
                        int bestDy = 0;
                        int maxValue = int.MinValue;
                        for (int dy = -2; dy <= 2; dy += 2)
                        {
                            for (int dx = -2; dx <= 2; dx += 2)
                            {
                                var offsetToCheck = compressedOffsets[x + dx, y + dy];
                                if (offsetToCheck != 15 && offsetToCheck > maxValue)
                                {
                                    maxValue = offsetToCheck;
                                    bestDx = dx;
                                    bestDy = dy;
                                }
                            }
                        }

                        // Codes are bytes, so this holds whenever at least one neighbour is not
                        // 15.
                        if (maxValue >= 0)
                        {
                            compressedOffsets[x + bestDx, y + bestDy] = (byte)startIndex;
                        }
                    }
                }
            }
        }
    }
}
