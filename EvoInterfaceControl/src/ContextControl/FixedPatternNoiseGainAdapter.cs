/*
 * Turns a capture gain into the signed 16-bit factor that scales decompressed offsets. The factor
 * is 65536 times the ratio to the calibration's reference gain, rounded and clamped to the short
 * range. An override in the calibration data is returned unchanged. Example: a gain a quarter of
 * the reference gives 16384.
 */
using System;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl
{
  internal class FixedPatternNoiseGainAdapter
  {
    private readonly Gain m_referenceGainForUncompressed;

    public readonly short? OverridenOffsetMultiplier;

    public FixedPatternNoiseGainAdapter(FixedPatternNoiseCalibrationData calibrationData)
    {
      m_referenceGainForUncompressed = calibrationData.ReferenceGainForUncompressed;
      OverridenOffsetMultiplier = calibrationData.OverridenOffsetMultiplier;
    }

    public short GetGainFactor(Gain gain)
    {
      if (OverridenOffsetMultiplier.HasValue)
      {
        return OverridenOffsetMultiplier.Value;
      }

      var r = 65536.0 * (gain.ScaleFactor / m_referenceGainForUncompressed.ScaleFactor);
      short v;

      // A gain of half the reference or more reaches 32767 here; equal gains give 65536, which is
      // clamped to 32767.
      if (r >= 32767)
      {
        v = 32767;
      }
      else if (r <= -32768)
      {
        v = -32768;
      }
      else
      {
        v = (short) Math.Round(r);
      }

      return v;
    }
  }
}
