/*
 * Drives the FPGA block that receives the sensor's pixel stream, through four uint registers at
 * offsets 0x0, 0x4, 0x8 and 0xC of the FpgaMemoryZoneAccess zone it is given. Initialize stops
 * streaming through a callback, resets the receiver, sets control, sync-code and image-size
 * values, releases reset, restarts streaming and logs the status after 10 ms. GetStatus and
 * IsRunning read the status word, which packs frame, line and pixel counters, and ResetErrors
 * writes zero to it.
 */
namespace EvoInterfaceControl.AptinaControl
{

    class AptinaReceiverFpga
    {
        private readonly FpgaMemoryZoneAccess m_fpgaMemoryAccess;

        public AptinaReceiverFpga(FpgaMemoryZoneAccess fpgaMemoryAccess)
        {
            m_fpgaMemoryAccess = fpgaMemoryAccess;
        }

        /// <summary>
        /// Register offsets within the memory zone step by 4, and each register is read and written
        /// as a uint.
        /// </summary>
        private const uint APTINA_RX_CONTROL = 0x0000;
        private static class APTINA_RX_CONTROL_bits
        {
            public const uint Reset = 0x1 << 0;
            public const uint ClkFE = 0x1 << 1; // 0 = Rising Edge, 1 = Falling Edge
            public const uint MSBFirst = 0x1 << 2;
            public const uint EmbeddedEnable = 0x1 << 3;
            /// <summary>
            /// Mode_S and Mode_EOL_S are zero, so choosing them means leaving those fields clear.
            /// Mode_SP (0x3 &lt;&lt; 4) contains the bit of Mode_DSLR (0x2 &lt;&lt; 4), so the
            /// modes are values of a 2-bit field, not independent flags.
            /// </summary>
            public const uint Mode_S = 0x0 << 4;
            public const uint Mode_SP = 0x3 << 4;
            public const uint Mode_DSLR = 0x2 << 4;
            public const uint Mode_EOL_S = 0x0 << 20;
            public const uint Mode_EOL_SP = 0x3 << 20;
            public const uint Mode_EOL_SP2 = 0x1 << 20;
            public const uint PackingMode_Normal = 0x0 << 6;
            public const uint PackingMode_Interlaced = 0x1 << 6;
            public const uint PackingMode_12bits = 0x2 << 6;
            public const uint PackingMode_14bits = 0x3 << 6;
            public const uint ActiveLanes_3lanes = 0x7 << 8;
            public const uint ActiveLanes_2lanes = 0x3 << 8;
            public const uint BitDepth_12bits = 0x5 << 12;
            public const uint BitDepth_10bits = 0x4 << 12;
            public const uint CheckSumEnable = 0x1 << 15;
            public const uint CheckSumErrorClear = 0xF << 16;
        }

        private const uint APTINA_RX_SYNCCODE = 0x0004;
        private static class APTINA_RX_SYNCCODE_values
        {
            public const uint SYNCCODE_AR0134 = 0xF555;
            public const uint SYNCRESET_AR0134 = 0x230000;
        }

        private const uint APTINA_RX_IMAGESIZE = 0x0008;
        private static class APTINA_RX_IMAGESIZE_values
        {
            public const uint LineLength = 640;
            /// <summary>
            /// 1332 - 640 gives 692.
            /// </summary>
            public const uint LineBlanckingLength = (1332 - LineLength);
            /// <summary>
            /// 960 + 4 gives 964; IsRunning compares the line counter against 963, one less than
            /// this.
            /// </summary>
            public const uint FrameLength = (960 + 4);
        }

        private const uint APTINA_RX_STATUS = 0x000C;
        internal interface IAptinaRxVerifier
        {
            void ResetErrors();
            bool IsRunning();
        }
        private static class APTINA_RX_STATUS_fields
        {
            public const uint LaneCRC = 0xFFFF;
            public const uint CheckSumError = 0x10000;
        }

        public void Reset()
        {
            // Writes the whole control word as 0x1, so the value written holds only the reset bit
            // and none of the configuration bits that Initialize sets.
            WriteAptinaRx(APTINA_RX_CONTROL, APTINA_RX_CONTROL_bits.Reset);
        }

        /// <summary>
        /// aptinaStreamingControl is called with false before configuration and true after it. The
        /// control bits set come to 0x1047B4: MSBFirst 0x4, Mode_SP 0x30, PackingMode_12bits 0x80,
        /// ActiveLanes_3lanes 0x700, BitDepth_10bits 0x4000 and Mode_EOL_SP2 0x100000.
        /// </summary>
        public void Initialize(System.Action<bool> aptinaStreamingControl)
        {
            // Streaming is turned off before the reset and back on only after reset is released,
            // so the receiver leaves reset already holding its final configuration.
            aptinaStreamingControl.Invoke(false);

            //reset
            WriteAptinaRx(APTINA_RX_CONTROL, APTINA_RX_CONTROL_bits.Reset);

            //Config RX FPGA
            ModifyAptinaRx(
                APTINA_RX_CONTROL,
                (
                  APTINA_RX_CONTROL_bits.MSBFirst |
                  APTINA_RX_CONTROL_bits.Mode_SP |
                  APTINA_RX_CONTROL_bits.Mode_EOL_SP2 |
                  APTINA_RX_CONTROL_bits.PackingMode_12bits |
                  APTINA_RX_CONTROL_bits.ActiveLanes_3lanes |
                  APTINA_RX_CONTROL_bits.BitDepth_10bits
                ),
                0x0);

            // The combined sync word is 0xF555 | 0x230000 = 0x23F555.
            WriteAptinaRx(APTINA_RX_SYNCCODE, (APTINA_RX_SYNCCODE_values.SYNCCODE_AR0134 | APTINA_RX_SYNCCODE_values.SYNCRESET_AR0134));
            // Line length goes in the low 16 bits and frame length in the high 16: 640 | (964 <<
            // 16) = 0x03C40280.
            WriteAptinaRx(APTINA_RX_IMAGESIZE, (
                (APTINA_RX_IMAGESIZE_values.LineLength << 0) |
                (APTINA_RX_IMAGESIZE_values.FrameLength << 16)
                ));

            //Release reset
            ModifyAptinaRx(
                APTINA_RX_CONTROL,
                0,
                APTINA_RX_CONTROL_bits.Reset
                );

            //start aptina dvos
            aptinaStreamingControl.Invoke(true);
            // The status is read once after this 10 ms wait and is only logged.
            Utilities.SleepUtilities.Sleep(10);

            uint vRxStatus = ReadAptinaRx(APTINA_RX_STATUS);
            Log.LogInformation($"[InitAptinaRx] Aptina RX locked with Aptina CMOS, Status: 0x{vRxStatus:X}");
        }

        public uint GetStatus() //Get the status register of the Aptina Receiver
        {
            return ReadAptinaRx(APTINA_RX_STATUS);
        }

        public void ResetErrors() //Reset the Aptina Receiver error registers
        {
            // Writes zero to the status offset, the same register that GetStatus and IsRunning
            // read.
            WriteAptinaRx(APTINA_RX_STATUS, 0x0);
        }

        public bool IsRunning()
        {
            bool retVal = false;
            uint vRxStatus = ReadAptinaRx(APTINA_RX_STATUS);

            // Status layout as decoded here: bits 0-7 hold the frame counter, bits 8-19 the line
            // count and bits 20-31 the pixel count.
            uint vFrameCounter = (vRxStatus >> 0) & 0xFF;
            uint vFrameLineCnt = (vRxStatus >> 8) & 0xFFF;
            uint vFramePixelCnt = (vRxStatus >> 20) & 0xFFF;

            // Running means at least one frame seen, a pixel count from 640 to 1279 and a line
            // count of exactly 963. Example: status 0x2803C301 gives 1 frame, 963 lines and 640
            // pixels, so the method returns true; any other line count returns false.
            if ((vFrameCounter >= 1) && ((vFramePixelCnt >= (APTINA_RX_IMAGESIZE_values.LineLength)) && (vFramePixelCnt < (APTINA_RX_IMAGESIZE_values.LineLength * 2))) && vFrameLineCnt == 963)
            {
                retVal = true;
            }

            Log.LogDebug($"[IsRunning_AptinaRx] Pixels: 0x{vFramePixelCnt:X}, Lines: 0x{vFrameLineCnt:X},status: 0x{vRxStatus:X}, ImgCnt: {vFrameCounter}");

            return retVal;
        }

        private void ModifyAptinaRx(uint address, uint setBits, uint clrBits)
        {
            m_fpgaMemoryAccess.Modify(address, setBits, clrBits);
        }

        private uint ReadAptinaRx(uint address)
        {
            return m_fpgaMemoryAccess.Read(address);
        }

        private void WriteAptinaRx(uint address, uint value)
        {
            m_fpgaMemoryAccess.Write(address, value);
        }
    }
}
