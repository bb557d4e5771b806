/*
 * Builds an OffsetCompressor from a full offset image. It finds the values below which 0.1% and
 * 99.5% of valid pixels lie and splits the range between them into 15 equal bins. From those it
 * derives a decompression table of negated, scaled bin midpoints plus a matching reference gain.
 * Pixels holding int.MinValue or int.MaxValue are left out of the statistics.
 */
using Lantedor.CameraExposureUtilities;
using System;

namespace EvoInterfaceControl.ContextControl
{
  internal static class OffsetCompressorCalculator
  {
    public static OffsetCompressor Calculate(Mono32Image offsets, Gain referenceGainForOffsets)
    {
      var thresholdLow = GetThresholdForHistogramFraction(offsets, 0.001);
      var thresholdHigh = GetThresholdForHistogramFraction(offsets, 0.995);

      var thresholds = new int[15];
      for (var i = 0; i < 15; i++)
      {
        // Long arithmetic keeps the difference from overflowing; the last threshold equals
        // thresholdHigh. Example: low -100 and high 200 give -80, -60 ... 200.
        thresholds[i] = (int) (thresholdLow + ((long) thresholdHigh - (long) thresholdLow) * (i + 1) / 15);
      }

      double factor;
      Gain referenceGainForUncompressed;
      ComputeFactorsForDecompressionLut(thresholdLow, thresholds, referenceGainForOffsets, out factor,
        out referenceGainForUncompressed);
      var decompressionLut = GetDecompressionLut(thresholdLow, thresholds, factor);

      return new OffsetCompressor(thresholdLow, thresholds, decompressionLut, referenceGainForUncompressed);
    }

    private static void ComputeFactorsForDecompressionLut(int inclusiveThresholdForLowKill,
      int[] inclusiveHighThresholdIntensities, Gain referenceGainForOffsets, out double factor,
      out Gain referenceGainForUncompressed)
    {
      var maxAbsValue = Math.Max(Math.Abs(inclusiveThresholdForLowKill),
        Math.Abs(inclusiveHighThresholdIntensities[inclusiveHighThresholdIntensities.Length - 1]));

      // Scales the largest magnitude to 32766 so every bin midpoint fits a short; the minimum of 1
      // avoids dividing by zero. Example: 200 gives 163.83.
      factor = 32766.0 / Math.Max(maxAbsValue, 1);

      // With this gain the compressed path matches the full one. The adapter factor 65536 * gain /
      // (reference * 256 * factor), times an entry -mid * factor and shifted right by 16, gives
      // -mid * gain / reference / 256, the same scaling the full path applies to an offset.
      referenceGainForUncompressed =
        Gain.FromFactor(referenceGainForOffsets.ScaleFactor * 256.0 * factor);
    }

    private static short[] GetDecompressionLut(int inclusiveThresholdForLowKill,
      int[] inclusiveHighThresholdIntensities, double factor)
    {
      var res = new short[inclusiveHighThresholdIntensities.Length];

      var bestMatchIndex = 0;
      var bestMatchValue = Int16.MaxValue;

      var minValue = inclusiveThresholdForLowKill;
      for (var i = 0; i < inclusiveHighThresholdIntensities.Length; i++)
      {
        var maxValue = inclusiveHighThresholdIntensities[i];

        // Each bin spans (previous threshold, this threshold], starting from the low kill
        // threshold.
        var middleValue = (minValue + (double) maxValue)*0.5;

        var largeScore = middleValue*factor;
        if (largeScore >= short.MaxValue || largeScore <= short.MinValue)
        {
          throw new Exception("Overflow, factor should have been a smaller.");
        }

        // Negated because the compressed path adds the decoded value. Example: with factor 163.83,
        // the bins around zero have midpoints -10 and 10 and entries 1638 and -1638.
        var score = (short) Math.Round(-largeScore);

        res[i] = score;

        if (Math.Abs(score) < bestMatchValue)
        {
          bestMatchValue = Math.Abs(score);
          bestMatchIndex = i;
        }

        minValue = maxValue;
      }

      // The entry closest to zero, the first on a tie, is set to exactly 0 so one bin leaves
      // pixels unchanged. While the next entry repeats a positive value, the choice moves to the
      // last of them. In the example above, the 1638 entry becomes 0.
      while (bestMatchIndex < res.Length - 1 && res[bestMatchIndex + 1] == res[bestMatchIndex] &&
             res[bestMatchIndex] > 0)
      {
        bestMatchIndex++;
      }
      res[bestMatchIndex] = 0;

      return res;
    }

    private static unsafe int GetPixelCounttLowerOrEqualToThreshold(Mono32Image image, int inclusiveThreshold)
    {
      var counter = 0;
      fixed (int* ptrValue = image.Pixels)
      {
        var imagePixelsLength = image.Pixels.Length;
        for (var i = 0; i < imagePixelsLength; i++)
        {
          var value = ptrValue[i];
          // int.MinValue never counts, and thresholds stay below int.MaxValue, so it never counts
          // either.
          if (value != int.MinValue && value <= inclusiveThreshold)
          {
            counter++;
          }
        }
      }

      return counter;
    }

    private static unsafe int GetPixelCountNotSaturated(Mono32Image image)
    {
      var counter = 0;
      fixed (int* ptrValue = image.Pixels)
      {
        var imagePixelsLength = image.Pixels.Length;
        for (var i = 0; i < imagePixelsLength; i++)
        {
          var value = ptrValue[i];
          if (value != int.MinValue && value < int.MaxValue)
          {
            counter++;
          }
        }
      }

      return counter;
    }

    /// <summary>
    /// Binary search for the smallest value, no lower than int.MinValue + 2, with at least
    /// round(fraction * valid count) pixels at or below it. Each of about 32 steps rescans the
    /// image. With a target of 0, the search ends at int.MinValue + 2.
    /// </summary>
    private static int GetThresholdForHistogramFraction(Mono32Image image, double fraction)
    {
      var min = int.MinValue+1;
      var max = int.MaxValue-1;
      var countNotSaturated = GetPixelCountNotSaturated(image);
      var targetCount = (int) Math.Round(countNotSaturated*fraction);
      while ((long)max - min > 1)
      {
        var middle = (int) (((long)min + max)/2);
        var lowerThanMax = GetPixelCounttLowerOrEqualToThreshold(image, middle);

        if (lowerThanMax < targetCount)
        {
          min = middle;
        }
        else
        {
          max = middle;
        }
      }
      return max;
    }
  }
}
