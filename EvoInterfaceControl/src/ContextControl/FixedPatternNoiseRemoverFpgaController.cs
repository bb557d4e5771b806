/*
 * Programs an FPGA fixed-pattern-noise pipeline through IFpgaMemoryAccess. It writes control
 * registers for line length, saturation, offset multiplier and per-channel gain, a 16-word
 * decompression table, and an averager block with pixel counts and packed coefficients. The
 * constructor accepts only 1280x960 and then calls Init, which writes defaults, loads all-zero
 * offsets and table, sets up the averager and finally pulses the pipe and FIFO resets.
 * FillMemories can later load test patterns. Every write goes through one of four private helpers,
 * each bound to its own base address.
 */
using System;
using System.Drawing;
using EvoInterfaceControl.Utilities;

namespace EvoInterfaceControl.ContextControl
{
  internal partial class FixedPatternNoiseRemoverFpgaController
  {
    /// <summary>
    /// Patterns FillMemories writes: all zeros, or offsets cycling through 0..15 with a table that
    /// is signed, positive-only, or one doubling bit per entry.
    /// </summary>
    public enum TestMode
    {
      AllZero = 0,
      RegularPositiveAndNegativeValues = 1,
      RegularPositiveValues = 2,
      WalkingOnes = 3
    };

    private const uint PARAMETER_MEM_OFFSET = 0;
    private const uint LUT_MEM_OFFSET = 786432; // byte offset 3MB / 4 -> word offset
    private const uint REGISTERS_OFFSET = 917504; // byte offset 3.5MB / 4 -> word offset

    /// <summary>
    /// Table depth in words; the last word holds only the kill bit, so callers supply LUT_MEM_SIZE
    /// - 1 values.
    /// </summary>
    private const uint LUT_MEM_SIZE = 16;
    private const uint LUT_KILL_BIT = 0x1 << 16;

    /// <summary>
    /// Defaults passed to SetGain by Init: black offset 16 and 4096 on each colour channel.
    /// </summary>
    private const short IMG_BLACK = 16;
    private const short UNIT_GAIN = 4096;

    /// <summary>
    /// Averager defaults; 1019 + 4*1 + 4*0 = 1023 sits exactly at the 10-bit limit SetAverager
    /// enforces.
    /// </summary>
    private const ushort COEFA_DEFAULT = 1019;
    private const ushort COEFB_DEFAULT = 1;
    private const ushort COEFC_DEFAULT = 0;

    // 32 bit control registers address offsets
    private const uint ControlReg = 0;
    /// <summary>
    /// Register offsets are byte addresses of consecutive 32-bit words, so they step by 4.
    /// </summary>
    private const uint LineLenghReg = 4;
    private const uint SaturationValueReg = 8;
    private const uint OffsetMultReg = 12;
    private const uint RedMaxReg = 16;
    private const uint GreenMaxReg = 20;
    private const uint BlueMaxReg = 24;
    private const uint ImgMinReg = 28;
    private const uint ImgOffsetReg = 32;
    private const uint Green1GainReg = 36;
    private const uint RedGainReg = 40;
    private const uint Green2GainReg = 44;
    private const uint BlueGainReg = 48;


    // 32 bit averager control registers address offsets
    private const uint ImagePixels = 0;
    /// <summary>
    /// Averager register offsets, also in steps of 4 bytes.
    /// </summary>
    private const uint BufferedPixels = 4;
    private const uint FpgaDebugPixels = 8;
    private const uint Coeficients = 12;

    // Command bits
    private const uint control_pipe_reset_bit = 1 << 0;
    private const uint control_fifo_reset_bit = 1 << 1;
    private const uint control_sat_pixel_mode_bit = 1 << 2;

    // Init Values
    private const uint SaturationValueDefault = 4095;
    private const short OffsetMultiplierDefault = 16384; // Offset multiplieur fix à 1.0

    /// <summary>
    /// Limits checked below: 4095 for saturation and black offset, 1023 for the weighted averager
    /// coefficient sum.
    /// </summary>
    private const uint Uint12MaxValue = (1 << 12) - 1;
    private const uint Uint10MaxValue = (1 << 10) - 1;

    // Saturation defaut value
    private const uint RedMaxDefault = Uint12MaxValue;
    private const uint GreenMaxDefault = Uint12MaxValue;
    private const uint BlueMaxDefault = Uint12MaxValue;
    private const uint MinDefault = 0;

    private readonly IFpgaMemoryAccess m_fpgaMemoryAccess;
    private readonly Size               m_size;
    

    /// <summary>
    /// 1,228,800 for the only accepted size.
    /// </summary>
    private int PixelCount => m_size.Width * m_size.Height;

    public FixedPatternNoiseRemoverFpgaController(IFpgaMemoryAccess fpgaMemoryAccess, Size size)
    {
      m_fpgaMemoryAccess = fpgaMemoryAccess;
      // Any other size throws before m_size is set or anything is written; the memory accessor is
      // already stored by then.
      if (size.Width != 1280 || size.Height != 960)
      {
        throw new Exception("Hardware was only tested for size 1280x960.");
      }
      m_size = size;

      // Compares the table's word offset with half the pixel count; for 1280x960 that is 786,432
      // against 614,400, so this passes.
      if (LUT_MEM_OFFSET < PixelCount / 2)
      {
        throw new Exception("Not enough space in memory for all offsets.");
      }

      // The width must be a multiple of 8; 1280 is.
      if (m_size.Width % 8 != 0)
      {
        throw new Exception("Unsupported size."); // unsupported by averager, at the very least.
      }
      Init(m_size);
    }

    /// <summary>
    /// Writes every default before the reset pulse at the end. The size argument feeds only the
    /// averager, while the line length register gets m_size.Width - 1, i.e. 1279.
    /// </summary>
    internal void Init(Size size)
    {

      // Set image size, averager coefficients and Enable
      Write(LineLenghReg, (uint) (m_size.Width - 1));
      Write(SaturationValueReg, SaturationValueDefault);
      SetOffsetMultiplier(OffsetMultiplierDefault);
      SetSaturation(RedMaxDefault, GreenMaxDefault, BlueMaxDefault, MinDefault);

      // Set default gain state
      SetGain(IMG_BLACK, UNIT_GAIN, UNIT_GAIN, UNIT_GAIN, UNIT_GAIN);

      // Loads all-zero offsets and an all-zero table; this also rewrites the offset multiplier
      // with its default.
      FillMemories(TestMode.AllZero);

      InitializeAverager(size);

      // pulse pipe and fifo reset, keeping saturated pixel mode
      Write(ControlReg, control_pipe_reset_bit | control_fifo_reset_bit | control_sat_pixel_mode_bit);
      SleepUtilities.Sleep(1 /*ms*/);
      Write(ControlReg, control_sat_pixel_mode_bit);
      SleepUtilities.Sleep(1 /*ms*/);
    }

    /// <summary>
    /// A negative short sign-extends in the cast, e.g. -1 is written as 0xFFFFFFFF.
    /// </summary>
    public void SetOffsetMultiplier(short offsetMultiplier)
    {
      Write(OffsetMultReg, (uint) offsetMultiplier);
    }

    /// <summary>
    /// Each colour maximum must fit 12 bits or nothing is written; min is written without a range
    /// check.
    /// </summary>
    public void SetSaturation(uint redMax, uint greenMax, uint blueMax, uint min)
    {
      if (redMax > Uint12MaxValue || greenMax > Uint12MaxValue || blueMax > Uint12MaxValue)
      {
        throw new Exception($"[SetSaturation] One value [{redMax}, {greenMax}, {blueMax}] is over the hardware maximum [{Uint12MaxValue}]");
      }

      Write(RedMaxReg, redMax);
      Write(GreenMaxReg, greenMax);
      Write(BlueMaxReg, blueMax);
      Write(ImgMinReg, min);
    }

    public void SetGain(short blackOffset, short green1Gain, short redGain, short green2Gain, short blueGain)
    {
      // Allows -4095..4095; Math.Abs throws OverflowException for short.MinValue. Negative offsets
      // and gains sign-extend into the 32-bit registers.
      if (Math.Abs(blackOffset) > Uint12MaxValue) // 12 bits signed
      {
        throw new Exception($"[SetGain] blackOffset [{blackOffset}] is over the hardware maximum [{Uint12MaxValue}]");
      }

      Write(ImgOffsetReg, (uint) blackOffset);
      Write(Green1GainReg, (uint) green1Gain);
      Write(RedGainReg, (uint) redGain);
      Write(Green2GainReg, (uint) green2Gain);
      Write(BlueGainReg, (uint) blueGain);
    }

    /// <summary>
    /// Fills FPN memories with dummy values with a slight variation over the memory adresses.
    /// Adresses are 16bit aligned to make it easier to check them on the logic analyzer (nominal value on PL_DDR).
    /// </summary>
    public void FillMemories(TestMode testMode)
    {
      var pixelCount = PixelCount;

      var mono8Image = new Mono8Image(m_size);
      var offsets = mono8Image.Pixels;
      var lutValues = new short[15];
      for (int i = 0; i < pixelCount; i++)
      {
        switch (testMode)
        {
          case TestMode.AllZero:
            offsets[i] = 0;
            break;
          case TestMode.RegularPositiveAndNegativeValues:
          case TestMode.RegularPositiveValues:
          case TestMode.WalkingOnes:
            // In every non-zero mode, every 16th pixel uses table word 15, which
            // SetDecompressionLut fills with the kill bit.
            offsets[i] = (byte) (i % 16);
            break;
          default:
            offsets[i] = 0;
            break;
        }
      }
      SetCompressedOffsets(mono8Image, false);

      switch (testMode)
      {
        case TestMode.AllZero:
          for (int i = 0; i < LUT_MEM_SIZE - 1; i++)
          {
            lutValues[i] = 0;
          }
          break;
        case TestMode.RegularPositiveAndNegativeValues:
          for (int i = 0; i < 8; i++)
          {
            // Entries 0..7 rise from 0 in steps of 256 (i = 4 gives 1024); entries 8..14 fall from
            // -256 to -1792.
            lutValues[i] = (short) (2048 * i / 8);
          }
          for (int i = 8; i < 15; i++)
          {
            lutValues[i] = (short) (-2048 * (i - 7) / 8);
          }
          break;
        case TestMode.RegularPositiveValues:
          for (int i = 0; i < 15; i++)
          {
            // Runs from 0 up to 3822, which is 4096 * 14 / 15 truncated.
            lutValues[i] = (short) (4096 * i / 15);
          }
          break;
        case TestMode.WalkingOnes:
          for (int i = 0; i < 15; i++)
          {
            // Gives 4, 8, 16 ... 16384 for i = 0..12; i = 13 and 14 would exceed 0x7FFF and are
            // capped at 32767.
            int testValue = 4 << i;
            if (4 << i > 0x7FFF)
            {
              testValue = 0x7FFF;
            }
            lutValues[i] = (short)testValue;
          }
          break;
        default:
          for (int i = 0; i < LUT_MEM_SIZE - 1; i++)
          {
            lutValues[i] = 0;
          }
          break;
      }
      SetDecompressionLut(lutValues);
      // The multiplier is reset after each fill, so any value set before FillMemories is replaced.
      SetOffsetMultiplier(OffsetMultiplierDefault);
    }

    /// <summary>
    /// For 1280x960 this writes 1,228,799 as the last image pixel index and 1280 * 964 + 4 =
    /// 1,233,924 as the buffered one, covering four extra lines and five pixels. It then loads the
    /// default coefficients.
    /// </summary>
    public void InitializeAverager(Size size)
    {
      var lastPixelIndex = size.Width * size.Height - 1;
      // Add 5 is a coef and lines to finish OK.
      var extendedLastPixelIndex = size.Width * (size.Height + 4) + 5 - 1;

      WriteAverager(ImagePixels, (uint) lastPixelIndex);
      WriteAverager(BufferedPixels, (uint) extendedLastPixelIndex);
      SetAverager(COEFA_DEFAULT, COEFB_DEFAULT, COEFC_DEFAULT);
    }

    public void SetAverager(uint coefA, uint coefB, uint coefC)
    {
      // A weighted sum above 1023 throws before anything is written.
      if (coefA + 4 * coefB + 4 * coefC > Uint10MaxValue)
      {
        throw new Exception($"[SetAverager] Averager coeficients addition [{coefA}+4*{coefB}+4*{coefC}] is over the hardware maximum [{Uint10MaxValue}]");
      }

      // Packs three 10-bit fields into one word: A in bits 0..9, B in 10..19, C in 20..29. The
      // defaults give 1019 | 1 << 10 = 2043.
      var coefWord = (coefC << 20) | (coefB << 10) | coefA;
      WriteAverager(Coeficients, coefWord);
    }

    public void SetDecompressionLut(short[] lutValues)
    {
      if (lutValues.Length != LUT_MEM_SIZE - 1)
      {
        throw new Exception($"[WriteLutMemory4bits] LUT lengh [{lutValues.Length}] is different than LUT_MEM_SIZE-1 [{LUT_MEM_SIZE - 1}]");
      }

      for (uint i = 0; i < LUT_MEM_SIZE - 1; i++)
      {
        // Only the low 16 bits are kept, so -256 is written as 0xFF00. Words sit at byte offsets
        // 0, 4 ... 56, and word 15 at offset 60 gets only bit 16.
        var value = (uint) (lutValues[i] & 0xFFFF);
        LutWrite(i * 4, value);
      }
      LutWrite((LUT_MEM_SIZE - 1) * 4, LUT_KILL_BIT);
    }

    /// <summary>
    /// The four write helpers differ only in the base they pass along with the relative address.
    /// </summary>
    private void Write(uint address, uint value)
    {
      const uint baseaddr = 0x2E0000;
      // base address is handled by AXI params, so we only need the relative address here.
      m_fpgaMemoryAccess.WriteAddress(baseaddr, address, value);
    }

    private void WriteAverager(uint address, uint value)
    {
      const uint baseaddr = 0x110000;
      // base address is handled by AXI params, so we only need the relative address here.
      m_fpgaMemoryAccess.WriteAddress(baseaddr, address, value);
    }

    private void MemWrite(uint address, uint value)
    {
      const uint baseaddr = 0x200000;
      // base address is handled by AXI params, so we only need the relative address here.
      m_fpgaMemoryAccess.WriteAddress(baseaddr, address, value);
    }

    private void LutWrite(uint address, uint value)
    {
      const uint baseaddr = 0x2C0000;
      // base address is handled by AXI params, so we only need the relative address here.
      m_fpgaMemoryAccess.WriteAddress(baseaddr, address, value);
    }
  }
}
