/*
 * Gives register-level access to the FPGA through a driver adapter. Every read or write targets
 * the base address plus an offset, and ModifyAddress combines a read with a write. GetFpgaVersion
 * decodes one register into major, minor and build numbers. ReadByteBlockDma reads a whole block
 * over DMA into a newly allocated array and checks both the driver's error code and the
 * transferred length.
 */
using Quanevik;
using System;
using System.ComponentModel;

namespace EvoInterfaceControl
{
    internal class FpgaMemoryAccess : IFpgaMemoryAccess, IFpgaMemoryAccessReadOnly
    {
        public const uint SPI_0_BASE = 524288U;
        public const uint GPIO0_BASE = 262144U;
        public const uint GPIO0_FPGAVERSION = 8U;
        public const uint CTX_I2C_BASE = 327680U;
        public const uint CTX_APTINA_RX_BASE = 393216U;
        /// <summary>
        /// Has the same value as LPR_APTINA_RX_BASE, so both names address the same register block.
        /// </summary>
        public const uint VITA_CONTROLLER_BASE = 458752U;
        public const uint LPR_APTINA_RX_BASE = 458752U;
        /// <summary>
        /// Has the same value as SPI_0_BASE.
        /// </summary>
        public const uint LPR_I2C_BASE = 524288U;
        public const uint TIME_CONTROLLER_BASE = 720896U;
        public const uint XADC_BASE = 786432U;
        public const uint STATUS_BITS_BASE = 851968U;
        public const uint COLOR_PROCESSOR_CONTROLLER_BASE = 196608U;
        public const uint COLOR_SPLITTER_BYPASS_BASE = 589824U;
        public const uint MONO_SPLITTER_BASE = 1245184U;
        public const uint PIXEL_REPLACER_AVERAGER_BASE = 1114112U;
        public const uint MONO_PROCESSOR_CONTROLLER_BASE = 1376256U;
        public const uint STATIC_CORRECTION_BASE = 2097152U;
        public const uint DDR3_BASE = 0U;
        private readonly DriverAdapter m_driverAdapter;

        public FpgaMemoryAccess(DriverAdapter driverAdapter)
        {
            m_driverAdapter = driverAdapter;
        }

        /// <summary>
        /// The top byte is the major version and the next byte is the minor version. The low 16
        /// bits are read as four 4-bit digits in decimal, so 0x01021234 becomes 1.2.1234.
        /// </summary>
        public Version GetFpgaVersion()
        {
            uint rawVersion = ReadAddress(GPIO0_BASE, GPIO0_FPGAVERSION);
            uint major = (rawVersion >> 24) & byte.MaxValue;
            uint minor = (rawVersion >> 16) & byte.MaxValue;
            uint buildCode = rawVersion & ushort.MaxValue;
            uint build = ((buildCode >> 12) & 15U) * 1000U;
            build += ((buildCode >> 8) & 15U) * 100U;
            build += ((buildCode >> 4) & 15U) * 10U;
            build += buildCode & 15U;
            Version version = new Version((int)major, (int)minor, (int)build);
            return version;
        }

        /// <summary>
        /// The bits are cleared after they are set, so a bit in both masks ends up cleared; for
        /// example, 1010 with set 0101 and clear 0011 becomes 1100.
        /// </summary>
        public void ModifyAddress(uint baseAddr, uint address, uint setBits, uint clrBits)
        {
            uint port = ReadAddress(baseAddr, address);
            port |= setBits;
            port &= ~clrBits;
            WriteAddress(baseAddr, address, port);
        }

        public uint ReadAddress(uint baseAddr, uint address)
        {
            return m_driverAdapter.ReadAddress(baseAddr + address);
        }

        public void WriteAddress(uint baseAddr, uint address, uint value)
        {
            m_driverAdapter.WriteAddress(baseAddr + address, value);
        }

        /// <summary>
        /// A nonzero driver error becomes a Win32Exception. A transfer shorter or longer than
        /// requested also throws, so partial data is never returned.
        /// </summary>
        public void ReadByteBlockDma(uint offsetAddress, uint lenghBytes, out byte[] unitArray)
        {
            unitArray = new byte[lenghBytes];
            var driverAdapter = m_driverAdapter;
            var errorCode = driverAdapter.IoctlReadDma(offsetAddress, unitArray, out uint actualLength);
            if (errorCode != 0) throw new Win32Exception(errorCode);
            if (actualLength != lenghBytes) throw new Exception("DMA read actual length mismatch");
        }
    }
}
