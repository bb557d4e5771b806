using System;

namespace EvoInterfaceControl.ContextControl
{
  internal partial class FixedPatternNoiseRemoverFpgaController
  {
    private const int OffsetsPerWord = 8;

    /// <summary>
    /// Writes the 4-bit compressed offset of every pixel (an index into the decompression LUT,
    /// FixedPatternNoiseCalibrationData.Kill for a pixel to kill) to the offset memory, 8 pixels per
    /// 32-bit word, first pixel in the low nibble. With verify, the memory is read back and compared.
    /// </summary>
    public void SetCompressedOffsets(Mono8Image compressedOffsets, bool verify)
    {
      var offsets = compressedOffsets.Pixels;
      if (offsets.Length != PixelCount)
      {
        throw new Exception($"[SetCompressedOffsets] Offset count [{offsets.Length}] is different than the pixel count [{PixelCount}]");
      }

      for (int word = 0; word < PixelCount / OffsetsPerWord; word++)
      {
        var value = PackOffsets(offsets, word * OffsetsPerWord);
        MemWrite((uint) (PARAMETER_MEM_OFFSET + word * 4), value);
      }

      if (!verify)
      {
        return;
      }

      for (int word = 0; word < PixelCount / OffsetsPerWord; word++)
      {
        var expected = PackOffsets(offsets, word * OffsetsPerWord);
        var actual = m_fpgaMemoryAccess.ReadAddress(0x200000, (uint) (PARAMETER_MEM_OFFSET + word * 4));
        if (actual != expected)
        {
          throw new Exception($"[SetCompressedOffsets] Offset memory word {word} reads 0x{actual:X8} instead of 0x{expected:X8}");
        }
      }
    }

    private static uint PackOffsets(byte[] offsets, int first)
    {
      uint value = 0;
      for (int i = 0; i < OffsetsPerWord; i++)
      {
        value |= (uint) (offsets[first + i] & 0xF) << (4 * i);
      }
      return value;
    }
  }
}
