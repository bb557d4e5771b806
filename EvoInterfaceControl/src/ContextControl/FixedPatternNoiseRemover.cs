/*
 * Corrects fixed pattern noise in place in 12-bit images and builds a per-pixel mask: 0xFF where a
 * pixel could not be corrected and must be fixed spatially, 0x00 elsewhere. ProcessImage takes
 * either the compressed path (byte indices into a 16-entry table) or the full path (32-bit
 * offsets). Both add a gain-scaled offset and clamp, then CorrectedImageReady is raised with the
 * corrected image and the mask. Calibration data comes from
 * UpdateFixedPatternNoiseCalibrationData; until it is set, no pixel is changed. The mask buffer is
 * allocated once and reused, so handlers receive the same instance every frame.
 */
using System;
using System.Drawing;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl
{
  internal class FixedPatternNoiseRemover
  {
    public event Action<Mono16Image, Mono8Image, IContextImageMetaData> CorrectedImageReady;

    /// <summary>
    /// Shared with event handlers; its size is the one every input image must match, or the
    /// correction methods throw.
    /// </summary>
    private readonly Mono8Image m_needsSpatialCorrection;

    /// <summary>
    /// Null until UpdateFixedPatternNoiseCalibrationData is called; each correction method reads it
    /// into a local once, so one frame uses a single data set even if it is replaced meanwhile.
    /// </summary>
    private FixedPatternNoiseCalibrationData m_calibrationData;

    public FixedPatternNoiseRemover (Size imageSize)
    {
      m_needsSpatialCorrection = new Mono8Image(imageSize);
    }
    
    
    /// <summary>
    /// Remove the fixed pattern noise
    /// </summary>
    /// 
    public void ProcessImage(Mono16Image inputImage12, IContextImageMetaData metaData, ContextFixedPatternNoiseRemovalParameters parameters)
    {
      if (parameters.EnableOffsetCorrection)
      {
        // && binds tighter than ||. The compressed path runs when requested, or when calibration
        // data exists but has no full offsets. With no calibration data at all, the full path is
        // taken and returns at once.
        if (parameters.UseCompressedOffsets || m_calibrationData != null && m_calibrationData.Offsets == null)
        {
          CorrectUsingCompressedOffsets(inputImage12, metaData.Gain, m_needsSpatialCorrection);
        }
        else
        {
          CorrectUsingFullOffsets(inputImage12, metaData.Gain, m_needsSpatialCorrection);
        }
      }
      else
      {
        // With correction disabled, every pixel is reported as not needing spatial correction.
        Array.Clear(m_needsSpatialCorrection.Pixels, 0, m_needsSpatialCorrection.Pixels.Length);
      }
      CorrectedImageReady?.Invoke(inputImage12, m_needsSpatialCorrection, metaData);
    }

    public void UpdateFixedPatternNoiseCalibrationData(FixedPatternNoiseCalibrationData calibrationData)
    {
      m_calibrationData = calibrationData;
    }

    private unsafe void CorrectUsingCompressedOffsets(Mono16Image imagePixels, Gain gain, Mono8Image needsSpatialCorrection)
    {
      if (imagePixels == null)
      {
        throw new ArgumentNullException("imagePixels");
      }
      if (needsSpatialCorrection == null)
      {
        throw new ArgumentNullException("needsSpatialCorrection");
      }
      if (imagePixels.Size != needsSpatialCorrection.Size)
      {
        throw new ArgumentException("needsSpatialCorrection should have same length as image.");
      }

      var calibrationData = m_calibrationData;
      if (calibrationData == null)
      {
        return;
      }

      var imagePixelsLength = imagePixels.Pixels.Length;
      if (imagePixels.Size != calibrationData.CompressedOffsets.Size)
      {
        throw new Exception("Unexpected image data length.");
      }

      if (calibrationData.DecompressionLut.Length > FixedPatternNoiseCalibrationData.Kill)
      {
        throw new Exception("Clash with kill!");
      }

      // Entries the calibration table does not cover stay 0. The Kill slot is zeroed so a killed
      // pixel looks up a harmless value before it is handled below.
      var decompressionLut = new short[16];
      Array.Copy(calibrationData.DecompressionLut, decompressionLut, calibrationData.DecompressionLut.Length);
      decompressionLut[FixedPatternNoiseCalibrationData.Kill] = 0;
      var gainAdapter = new FixedPatternNoiseGainAdapter(calibrationData);
      var gainFactor = gainAdapter.GetGainFactor(gain);
      fixed (byte* ptrTargetPixels = needsSpatialCorrection.Pixels, ptrFpnOffsets = calibrationData.CompressedOffsets.Pixels)
      fixed (ushort* ptrSourcePixels = imagePixels.Pixels)
      fixed (short* ptrDecompressionLut = decompressionLut)
      {
        for (var i = 0; i < imagePixelsLength; i++)
        {
          var imagePixel = ptrSourcePixels[i];
          var fpnOffset = ptrFpnOffsets[i];
          var offset = ptrDecompressionLut[fpnOffset];
          if (fpnOffset == FixedPatternNoiseCalibrationData.Kill)
          {
            ptrTargetPixels[i] = 0xFF;
            offset = 0;
          }
          else if (imagePixel >= 4080 && offset < 0)
          {
            ptrTargetPixels[i] = 0x00;
            offset = 0;
          }
          else
          {
            ptrTargetPixels[i] = 0x00;
          }

          // Fixed point with 16 fractional bits: the table offset times the gain factor is added
          // to the pixel shifted left by 16, and 32768 rounds to nearest before shifting back.
          // Example: pixel 1000, offset -200, factor 16384 gives 65,536,000 - 3,276,800 =
          // 62,259,200, which becomes 950. Checked makes any int overflow throw.
          var fractionalOffset = checked(offset * gainFactor);
          var scaledOffset = imagePixel << 16;
          var correctedPixel = checked(scaledOffset + fractionalOffset);
          var roundedPixel = checked((short) ((correctedPixel + 32768) >> 16));            
          // No saturation at neg limit with many wrong offsets, even on inactive pixels
          // No saturation at pos limit with few wrong offsets, even on saturated pixels
          if (roundedPixel < 0)
          {
            roundedPixel = 0;
          }
          // The result is clamped to 0..4087 before it overwrites the input pixel.
          if (roundedPixel > 4087)
          {
            roundedPixel = 4087;
          }
          ptrSourcePixels[i] = (ushort) roundedPixel;
        }
      }
    }

    /// <summary>
    /// Works like the compressed path but reads one 32-bit offset per pixel; int.MaxValue and
    /// int.MinValue mark pixels that cannot be corrected.
    /// </summary>
    private unsafe void CorrectUsingFullOffsets(Mono16Image imagePixels, Gain gain, Mono8Image needsSpatialCorrection)
    {
      if (imagePixels == null)
      {
        throw new ArgumentNullException("imagePixels");
      }
      if (needsSpatialCorrection == null)
      {
        throw new ArgumentNullException("needsSpatialCorrection");
      }
      if (imagePixels.Size != needsSpatialCorrection.Size)
      {
        throw new ArgumentException("needsSpatialCorrection should have same length as image.");
      }

      var calibrationData = m_calibrationData;
      if (calibrationData == null)
      {
        return;
      }

      var imagePixelsLength = imagePixels.Pixels.Length;
      if (imagePixels.Size != calibrationData.Offsets.Size)
      {
        throw new Exception("Unexpected image data length.");
      }

      var gainValue = gain.ScaleFactor;
      var gainRatio = gainValue / calibrationData.ReferenceGainForOffsets.ScaleFactor;
      // Gain ratio in fixed point with 10 fractional bits, e.g. a gain twice the reference gives
      // 2048.
      var gainFactor = (int) Math.Round(gainRatio * (1 << 10));

      fixed (byte* ptrSpatialCorrection = needsSpatialCorrection.Pixels)
      fixed (ushort* ptrImgPixels = imagePixels.Pixels)
      fixed (int* ptrOffsets = calibrationData.Offsets.Pixels)
      {
        for (var i = 0; i < imagePixelsLength; i++)
        {
          var offset = ptrOffsets[i];
          if (offset < int.MaxValue && offset > int.MinValue)
          {
            ptrSpatialCorrection[i] = 0x00;
            // The offset is subtracted after scaling by the gain ratio and dividing by 256.
            // Shifting by 18 removes the 10 gain bits plus 8 more, and adding 2^17 before the
            // arithmetic shift rounds halves upward. Example: offset 2560 at ratio 1 gives
            // (-2,621,440 + 131,072) >> 18 = -10.
            var fractionalOffset = (-offset * gainFactor + (1 << 17)) >> 18;
            var originalPixel = ptrImgPixels[i];
            // A pixel at or above 4080 is not darkened and a pixel at 0 is not brightened; the
            // result is then clamped to 0..4095.
            if (originalPixel >= 4080 && fractionalOffset < 0 || originalPixel <= 0 && fractionalOffset > 0)
            {
              fractionalOffset = 0;
            }
            var correctedPixel = originalPixel + fractionalOffset;
            if (correctedPixel < 0)
            {
              correctedPixel = 0;
            }
            if (correctedPixel > 4095)
            {
              correctedPixel = 4095;
            }
            ptrImgPixels[i] = (ushort) correctedPixel;
          }
          else
          {
            // The pixel is left as captured and only flagged for spatial correction.
            ptrSpatialCorrection[i] = 0xFF;
          }
        }
      }
    }
  }
}
