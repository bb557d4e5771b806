/*
 * Reads sensor register values embedded in the first two lines of a raw frame and turns them into
 * readonly fields, then works out the exposure and gain that were in effect for that frame. The
 * constructor does all the work. It finds the byte offset of each embedded line by checking for
 * known register values, and pulls every register through ReadRegisterData. It then splits the
 * control registers into flags with the bit helpers. Finally it chooses the effective gain and
 * integration lines from automatic-exposure or manual settings, and from context A or B.
 */
namespace EvoInterfaceControl.AptinaControl
{
    /// <summary>
    /// Immutable snapshot of one frame's header; every field is set once in the constructor and
    /// nothing changes afterwards.
    /// </summary>
    internal class AptinaImageHeader
	{
		/// <summary>
		/// Register addresses that can be read, in three ranges: one on the first embedded line and
		/// two chunks on the second line. Any address outside these ranges makes ReadRegisterData
		/// throw.
		/// </summary>
		private const int FirstLineStartAddress = 12288; //0x3000
		private const int FirstLineLastAddress = 12591; //0x312F
		private const int SecondLineFirstChunkStartAddress = 12598; //0x3136
		private const int SecondLineFirstChunkLastAddress = 12735; //0x31BF
		private const int SecondLineSecondChunkStartAddress = 12752; //0x31D0
		private const int SecondLineSecondChunkLastAddress = 12799; //0x31FF
		private const ushort Bit0 = 0x1;
		private const ushort Bit1 = 0x2;
		private const ushort Bit4 = 0x10;
		private const ushort Bit5 = 0x20;
		private const ushort Bit6 = 0x40;
		private const ushort Bit7 = 0x80;
		private const ushort Bit8 = 0x100;
		private const ushort Bit9 = 0x200;
		private const ushort Bit10 = 0x400;
		private const ushort Bit13 = 0x2000;
		private const ushort Bit14 = 0x4000;
		/// <summary>
		/// Byte offsets tried in this order to find where register data begins on each line. The
		/// first offset whose check values match is kept.
		/// </summary>
		private const int Line1MostProbableOffset = 12;
		private const int Line1AlternateOffset1 = 14;
		private const int Line1AlternateOffset2 = 10;
		private const int Line2MostProbableOffset = 12;
		private const int Line2AlternateOffset1 = 14;
		private const int Line2AlternateOffset2 = 10;

		public readonly ushort ChipVersionReg;
		public readonly ushort FrameLengthLines;
		public readonly ushort LineLengthPck;
		public readonly ushort CoarseIntegrationTime;
		public readonly ushort CoarseIntegrationTimeCb;
		public readonly ushort FineIntegrationTime;
		public readonly ushort FineIntegrationTimeCb;
		public readonly ushort GlobalGain;
		public readonly ushort GlobalGainCb;
		public readonly ushort DigitalTest;
		public readonly ushort EmbeddedDataCtrl;
		public readonly ushort AeCtrlReg;
		public readonly ushort AeLumaTargetReg;
		public readonly ushort AeMinEvStepReg;
		public readonly ushort AeMaxEvStepReg;
		public readonly ushort AeDampOffsetReg;
		public readonly ushort AeDampGainReg;
		public readonly ushort AeDampMaxReg;
		public readonly ushort AeMaxExposureReg;
		public readonly ushort AeMinExposureReg;
		public readonly ushort AeDarkCurThreshReg;
		public readonly ushort AeCurrentGains;
		public readonly ushort HiddenTag;

		public readonly ushort AeRoiXStartOffset;
		public readonly ushort AeRoiYStartOffset;
		public readonly ushort AeRoiXSize;
		public readonly ushort AeRoiYSize;

		public readonly ushort AeMeanL;
		public readonly ushort AeCoarseIntegrationTime;
		public readonly ushort AeAgExposureHi;
		public readonly ushort AeAgExposureLo;
		public readonly ushort DeltaDkLevel;

		public readonly bool AutoExposureActive;
		public readonly bool AutoAnalogGainActive;
		public readonly bool AutoDigitalGainActive;
		public readonly int AeMinAnaGain;

		public readonly bool PllCompleteBypass;
		public readonly bool ContextB;
		public readonly bool EnableShortLlpck;
		public readonly bool MonoChrome;
		public readonly bool EmbeddedData;
		public readonly bool EmbeddedStatsEn;

		/// <summary>
		/// Derived values picked in the constructor. They come from either the automatic-exposure
		/// status registers or the manual context registers, depending on the AeCtrlReg flags.
		/// </summary>
		public readonly int EffectiveAnalogGainFactor;
		public readonly int EffectiveDigitalGainFactor32;
		public readonly int EffectiveCoarseIntegrationLines;

		public readonly ExposureRegisterValues ExposureRegisterValues;

		/// <summary>
		/// False when either line's offset search finds no match. The fields are still filled,
		/// using the last offset tried (10).
		/// </summary>
		public readonly bool IsValid;
		public readonly bool IsFpgaPipelineBypassed;
		public readonly bool Input1Status;
		public readonly bool Input2Status;

		/// <summary>
		/// Indexing into rawMetadata is unchecked, so a buffer too short for the second line's
		/// indices throws IndexOutOfRangeException. A hiddenTagAddress of None skips reading
		/// HiddenTag, which then stays 0.
		/// </summary>
		public AptinaImageHeader(byte[] rawMetadata, int width, AptinaRegisterAddresses hiddenTagAddress = AptinaRegisterAddresses.None)
		{
			IsValid = true;
			int parseOffset = Line1MostProbableOffset;
			ChipVersionReg = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.ChipVersionReg);
			if (ChipVersionReg != 0x2406 && ChipVersionReg != 0x754)
			{
				parseOffset = Line1AlternateOffset1;
				ChipVersionReg = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.ChipVersionReg);
			}
			if (ChipVersionReg != 0x2406 && ChipVersionReg != 0x754)
			{
				parseOffset = Line1AlternateOffset2;
				ChipVersionReg = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.ChipVersionReg);
			}
			if (ChipVersionReg != 0x2406 && ChipVersionReg != 0x754)
			{
				IsValid = false;
			}

			IsFpgaPipelineBypassed = ReadBypassFlag(rawMetadata, parseOffset);
			Input1Status = ReadInputStatus(rawMetadata, parseOffset, 0);
			Input2Status = ReadInputStatus(rawMetadata, parseOffset, 1);
			FrameLengthLines = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.FRAME_LENGTH_LINES);
			LineLengthPck = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.LINE_LENGTH_PCK);
			CoarseIntegrationTime = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.COARSE_INTEGRATION_TIME);
			CoarseIntegrationTimeCb = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.COARSE_INTEGRATION_TIME_CB);
			FineIntegrationTime = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.FINE_INTEGRATION_TIME);
			FineIntegrationTimeCb = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.FINE_INTEGRATION_TIME_CB);
			GlobalGain = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.GLOBAL_GAIN);
			GlobalGainCb = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.GLOBAL_GAIN_CB);
			DigitalTest = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.DIGITAL_TEST);
			EmbeddedDataCtrl = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.EMBEDDED_DATA_CTRL);
			AeCtrlReg = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_CTRL_REG);
			AeLumaTargetReg = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_LUMA_TARGET_REG);
			AeMinEvStepReg = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_MIN_EV_STEP_REG);
			AeMaxEvStepReg = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_MAX_EV_STEP_REG);
			AeDampOffsetReg = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_DAMP_OFFSET_REG);
			AeDampGainReg = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_DAMP_GAIN_REG);
			AeDampMaxReg = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_DAMP_MAX_REG);
			AeMaxExposureReg = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_MAX_EXPOSURE_REG);
			AeMinExposureReg = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_MIN_EXPOSURE_REG);
			AeDarkCurThreshReg = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_DARK_CUR_THRESH_REG);
			AeCurrentGains = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_CURRENT_GAINS);

			parseOffset = Line2MostProbableOffset;
			AeRoiXStartOffset = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_ROI_X_START_OFFSET);
			AeRoiYStartOffset = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_ROI_Y_START_OFFSET);
			AeRoiXSize = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_ROI_X_SIZE);
			AeRoiYSize = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_ROI_Y_SIZE);
			if (AeRoiXStartOffset != 0 || AeRoiYStartOffset != 0 || AeRoiXSize != 1280 || AeRoiYSize != 960)
			{
				parseOffset = Line2AlternateOffset1;
				AeRoiXStartOffset = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_ROI_X_START_OFFSET);
				AeRoiYStartOffset = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_ROI_Y_START_OFFSET);
				AeRoiXSize = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_ROI_X_SIZE);
				AeRoiYSize = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_ROI_Y_SIZE);
			}
			if (AeRoiXStartOffset != 0 || AeRoiYStartOffset != 0 || AeRoiXSize != 1280 || AeRoiYSize != 960)
			{
				parseOffset = Line2AlternateOffset2;
				AeRoiXStartOffset = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_ROI_X_START_OFFSET);
				AeRoiYStartOffset = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_ROI_Y_START_OFFSET);
				AeRoiXSize = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_ROI_X_SIZE);
				AeRoiYSize = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_ROI_Y_SIZE);
			}
			if (AeRoiXStartOffset != 0 || AeRoiYStartOffset != 0 || AeRoiXSize != 1280 || AeRoiYSize != 960)
			{
				IsValid = false;
			}
			AeAgExposureHi = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_AG_EXPOSURE_HI);
			AeAgExposureLo = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_AG_EXPOSURE_LO);
			AeMeanL = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_MEAN_L);
			AeCoarseIntegrationTime = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.AE_COARSE_INTEGRATION_TIME);
			DeltaDkLevel = ReadRegisterData(rawMetadata, width, parseOffset, AptinaRegisterAddresses.DELTA_DK_LEVEL);
			if (hiddenTagAddress != AptinaRegisterAddresses.None)
			{
				HiddenTag = ReadRegisterData(rawMetadata, width, parseOffset, hiddenTagAddress);
			}

			// AeCtrlReg layout used here: bit 0 enables AE, bit 1 enables auto analog gain, bit 4
			// enables auto digital gain, and bits 5-6 hold the minimum analog gain code.
			AutoExposureActive = (AeCtrlReg & Bit0) != 0;
			AutoAnalogGainActive = (AeCtrlReg & Bit1) != 0;
			AutoDigitalGainActive = (AeCtrlReg & Bit4) != 0;
			// Example: AeCtrlReg 0x0043 gives (0x40 >> 5) = 2, so AeMinAnaGain = 4.
			int anaGainBits = (AeCtrlReg & (Bit5 | Bit6)) >> 5;
			AeMinAnaGain = ParseAnaGainBits(anaGainBits);

			// ParseDigitalTest overwrites anaGainBits. From here on it holds the context-dependent
			// gain bits of DIGITAL_TEST, not the AeCtrlReg value, and this is what the manual
			// analog gain branches below use.
			ParseDigitalTest(DigitalTest, out PllCompleteBypass, out ContextB, out EnableShortLlpck, out MonoChrome, out anaGainBits);
			ParseEmbeddedDataCtrl(EmbeddedDataCtrl, out EmbeddedData, out EmbeddedStatsEn);
			if (AutoExposureActive)
			{
				if (AutoAnalogGainActive)
				{
					// Example: AeCurrentGains 0x0220 gives analog code 2, which maps to a factor
					// of 4, and its low byte gives a digital gain of 0x20 = 32.
					int curGain = (AeCurrentGains & (Bit8 | Bit9)) >> 8;
					EffectiveAnalogGainFactor = ParseAnaGainBits(curGain);
				}
				else
				{
					EffectiveAnalogGainFactor = ParseAnaGainBits(anaGainBits);
				}
				if (AutoDigitalGainActive)
				{
					// Only the low 8 bits of each gain register are kept as the digital gain.
					EffectiveDigitalGainFactor32 = AeCurrentGains & 0xFF;
				}
				else if (ContextB)
				{
					EffectiveDigitalGainFactor32 = GlobalGainCb & 0xFF;
				}
				else
				{
					EffectiveDigitalGainFactor32 = GlobalGain & 0xFF;
				}
				// In AE mode the integration lines always come from the AE status register,
				// whatever the context.
				EffectiveCoarseIntegrationLines = AeCoarseIntegrationTime;
			}
			else
			{
				// Manual mode: context B selects the _CB copies of gain and integration time, and
				// context A selects the plain registers.
				EffectiveAnalogGainFactor = ParseAnaGainBits(anaGainBits);
				if (ContextB)
				{
					EffectiveDigitalGainFactor32 = GlobalGainCb & 0xFF;
					EffectiveCoarseIntegrationLines = CoarseIntegrationTimeCb;
				}
				else
				{
					EffectiveDigitalGainFactor32 = GlobalGain & 0xFF;
					EffectiveCoarseIntegrationLines = CoarseIntegrationTime;
				}
			}
			// The effective lines and digital gain are stored as int but narrowed back to ushort
			// here. They fit, because each comes from a 16-bit register or an 8-bit mask.
			ExposureRegisterValues = new ExposureRegisterValues((ushort)EffectiveCoarseIntegrationLines,
				DigitalTest, (ushort)EffectiveDigitalGainFactor32, EffectiveAnalogGainFactor);
		}

		/// <summary>
		/// Bit 7 of the second byte at the line offset.
		/// </summary>
		private static bool ReadBypassFlag(byte[] grabbedPixels, int startOffset)
		{
			return (grabbedPixels[startOffset + 1] & 128) == 128;
		}

		/// <summary>
		/// Bit 5 (input 0) or bit 6 (input 1) of the same byte that ReadBypassFlag reads. Any other
		/// input number throws.
		/// </summary>
		private static bool ReadInputStatus(byte[] grabbedPixels, int startOffset, int inputNumber)
		{
			int index = startOffset + 1;
			ushort bitMask;
			if (inputNumber == 0)
			{
				bitMask = 32;
			}
			else if (inputNumber == 1)
			{
				bitMask = 64;
			}
			else
			{
				throw new System.Exception("Unexpected input number");
			}
			// Reports true when the bit is clear.
			return ((grabbedPixels[index] & bitMask) == 0);
		}

		/// <summary>
		/// Maps a register address to a byte index and rebuilds the 16-bit value from two two-byte
		/// samples that are four bytes apart. Each address step moves 4 bytes, so consecutive even
		/// addresses are 8 bytes apart.
		/// </summary>
		private static ushort ReadRegisterData(byte[] rawMetadata, int width, int startOffset, AptinaRegisterAddresses address)
		{
			int regAddress = (int)address;
			int rawIndex;
			if (regAddress >= FirstLineStartAddress && regAddress <= FirstLineLastAddress)
			{
				// Example: 0x3002 at offset 12 gives 12 + 2 * 4 = 20.
				rawIndex = startOffset + ((regAddress - FirstLineStartAddress) * 4);
			}
			else if (regAddress >= SecondLineFirstChunkStartAddress && regAddress <= SecondLineFirstChunkLastAddress)
			{
				// The second line starts 2 * width bytes into the buffer, which assumes two bytes
				// per sample.
				rawIndex = (2 * width) + startOffset + ((regAddress - SecondLineFirstChunkStartAddress) * 4);
			}
			else if (regAddress >= SecondLineSecondChunkStartAddress && regAddress <= SecondLineSecondChunkLastAddress)
			{
				// The second chunk continues at slot 138, right after the first chunk's last slot,
				// 137 (0x31BF - 0x3136). For example, 0x31D0 lands at 2 * width + startOffset +
				// 552.
				rawIndex = (2 * width) + startOffset + ((138 + regAddress - SecondLineSecondChunkStartAddress) * 4);
			}
			else
			{
				throw new System.Exception("AptinaImageHeader: invalid address " + address);
			}
			// Each byte is bits 4-11 of a little-endian sample. For example, bytes 0x30 and 0x0A
			// give (0x0A << 4) | (0x30 >> 4) = 0xA3.
			byte highByte = (byte)(((rawMetadata[rawIndex + 1] & 0x0F) << 4) | ((rawMetadata[rawIndex] & 0xF0) >> 4));
			byte lowByte = (byte)(((rawMetadata[rawIndex + 5] & 0x0F) << 4) | ((rawMetadata[rawIndex + 4] & 0xF0) >> 4));
			return (ushort)((highByte << 8) + lowByte);
		}

		/// <summary>
		/// Extracts the DIGITAL_TEST flags from bits 14, 13, 10 and 7, plus the analog gain code
		/// that belongs to the active context.
		/// </summary>
		private static void ParseDigitalTest(ushort digitalTest, out bool pllCompleteBypass, out bool contextB,
			out bool enableShortLlpck, out bool monoChrome, out int anaGainBits)
		{
			pllCompleteBypass = ((digitalTest & (1 << 14)) != 0);
			contextB = ((digitalTest & (1 << 13)) != 0);
			enableShortLlpck = ((digitalTest & (1 << 10)) != 0);
			monoChrome = ((digitalTest & (1 << 7)) != 0);
			// Context B (bit 13) takes the gain code from bits 8-9, and context A takes it from
			// bits 4-5.
			if (contextB)
			{
				anaGainBits = (digitalTest & (Bit8 | Bit9)) >> 8;
			}
			else
			{
				anaGainBits = (digitalTest & (Bit4 | Bit5)) >> 4;
			}
		}

		/// <summary>
		/// Bit 8 sets embedded data and bit 7 sets embedded statistics.
		/// </summary>
		private static void ParseEmbeddedDataCtrl(ushort embeddedDataCtrl, out bool embeddedData, out bool embeddedStatsEn)
		{
			embeddedData = ((embeddedDataCtrl & (1 << 8)) != 0);
			embeddedStatsEn = ((embeddedDataCtrl & (1 << 7)) != 0);
		}

		/// <summary>
		/// Turns a 2-bit gain code into a multiplier of 2 to the power of the code: 0→1, 1→2, 2→4,
		/// 3→8.
		/// </summary>
		private static int ParseAnaGainBits(int anaGainBits)
		{
			if (anaGainBits == 0)
			{
				return 1;
			}
			if (anaGainBits == 1)
			{
				return 2;
			}
			if (anaGainBits == 2)
			{
				return 4;
			}
			if (anaGainBits == 3)
			{
				return 8;
			}
			// Unreachable for the 2-bit masked inputs used in this class. Any other value gives 0.
			return 0;
		}

	}
}
