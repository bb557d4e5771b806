/*
 * Maps signed per-pixel offsets to byte indices. Values at or below a low threshold, or above the
 * last high threshold, become Kill; others get the index of the first high threshold they do not
 * exceed. The thresholds, a decompression table and a reference gain are copied and kept for the
 * calibration data that decodes the indices.
 */
using System;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl
{
  internal class OffsetCompressor
  {
    /// <summary>
    /// Non-decreasing upper bounds, one per index; at most Kill of them, so no index equals Kill.
    /// </summary>
    private readonly int[] m_inclusiveHighThresholdIntensities;
    private readonly int m_inclusiveThresholdForLowKill;
    private readonly short[] m_decompressionLut;

     public short[] DecompressionLut => m_decompressionLut;
     public Gain ReferenceGainForUncompressed { get; }


    public OffsetCompressor(int inclusiveThresholdForLowKill, int[] inclusiveHighThresholdIntensities,
      short[] decompressionLut, Gain referenceGainForUncompressed)
    {
      SanityCheck(inclusiveThresholdForLowKill, inclusiveHighThresholdIntensities);

      m_inclusiveThresholdForLowKill = inclusiveThresholdForLowKill;
      m_inclusiveHighThresholdIntensities = new int[inclusiveHighThresholdIntensities.Length];
      Array.Copy(inclusiveHighThresholdIntensities, m_inclusiveHighThresholdIntensities,
        inclusiveHighThresholdIntensities.Length);
      m_decompressionLut = new short[decompressionLut.Length];
      Array.Copy(decompressionLut, m_decompressionLut, decompressionLut.Length);            

      ReferenceGainForUncompressed = referenceGainForUncompressed;
    }

    /// <summary>
    /// Example: low kill -100 and thresholds -80, -60 ... 200 give -100 -&gt; Kill, -90 -&gt; 0,
    /// -80 -&gt; 0, 5 -&gt; 5, 201 -&gt; Kill.
    /// </summary>
    public byte Compress(int offset)
    {
      if (offset <= m_inclusiveThresholdForLowKill)
      {
        return FixedPatternNoiseCalibrationData.Kill;
      }

      for (var i = 0; i < m_inclusiveHighThresholdIntensities.Length; i++)
      {
        if (offset <= m_inclusiveHighThresholdIntensities[i])
        {
          return (byte) i;
        }
      }

      return FixedPatternNoiseCalibrationData.Kill;
    }

    /// <summary>
    /// Both images must share a size; every pixel is mapped through the scalar overload.
    /// </summary>
    public unsafe void Compress(Mono32Image offsets, Mono8Image compressedOffsets)
    {
      if (offsets.Size != compressedOffsets.Size)
      {
        throw new Exception("Invalid size.");
      }

      fixed (int* ptrInput = offsets.Pixels)
      fixed (byte* ptrOutput = compressedOffsets.Pixels)
      {
        for (var i = 0; i < offsets.PixelCount; i++)
        {
          ptrOutput[i] = Compress(ptrInput[i]);
        }
      }
    }

    private static void SanityCheck(int inclusiveThresholdForLowKill, int[] inclusiveHighThresholdIntensities)
    {
      // Null or empty thresholds throw. Equal neighbours are allowed but a decrease is not, and
      // the first threshold may not lie below the low kill threshold.
      if (inclusiveHighThresholdIntensities == null)
      {
        throw new ArgumentNullException("inclusiveHighThresholdIntensities");
      }
      if (inclusiveHighThresholdIntensities.Length == 0)
      {
        throw new ArgumentException("Should have at least one inclusiveHighThresholdIntensities");
      }

      {
        var minValue = inclusiveThresholdForLowKill;
        foreach (var v in inclusiveHighThresholdIntensities)
        {
          if (v < minValue)
          {
            throw new ArgumentException(
              "inclusiveThresholdForLowKill and inclusiveHighThresholdIntensities should be increasing.");
          }
          minValue = v;
        }
      }

      // Keeps the largest index, Length - 1, below Kill.
      if (inclusiveHighThresholdIntensities.Length - 1 >= FixedPatternNoiseCalibrationData.Kill)
      {
        throw new ArgumentException("Too many thresholds.");
      }
    }
  }
}
