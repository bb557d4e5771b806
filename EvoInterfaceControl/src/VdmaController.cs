namespace EvoInterfaceControl
{
    /// <summary>
    /// One Xilinx AXI VDMA of the FPGA in stream-to-memory (S2MM) mode, set up from its
    /// FpgaVdmaConfig: a ring of FrameStoreNum frame buffers in the card's memory, each Hsize bytes
    /// by Vsize lines, written one after the other (circular mode).
    /// </summary>
    internal class VdmaController : IVdmaVerifier
    {
        /// <summary>Image geometry: pixel lines and columns, and the metadata lines before and after.</summary>
        public struct ImageSize
        {
            public uint Hsize;
            public uint Vsize;
            public uint Header;
            public uint Footer;
        }

        private const uint S2MM_VDMACR = 0x30;
        private const uint S2MM_VDMASR = 0x34;
        private const uint S2MM_FRMSTORE = 0x48;
        private const uint S2MM_VSIZE = 0xA0;
        private const uint S2MM_HSIZE = 0xA4;
        private const uint S2MM_FRMDLY_STRIDE = 0xA8;
        private const uint S2MM_START_ADDRESS = 0xAC;

        private const uint VDMACR_RUN_STOP = 1u << 0;
        private const uint VDMACR_CIRCULAR_PARK = 1u << 1;
        private const uint VDMACR_RESET = 1u << 2;

        private const uint VDMASR_HALTED = 1u << 0;
        private const uint VDMASR_ERRORS = (1u << 4) | (1u << 5) | (1u << 6) | (1u << 7) | (1u << 8) | (1u << 11) | (1u << 15);

        private const int ResetTimeoutMilliseconds = 100;

        private readonly IFpgaMemoryAccess m_fpgaMemoryAccess;
        private readonly FpgaVdmaConfig m_config;

        public VdmaController(IFpgaMemoryAccess fpgaMemoryAccess, FpgaVdmaConfig config)
        {
            m_fpgaMemoryAccess = fpgaMemoryAccess;
            m_config = config;
        }

        public string DeviceName => m_config.DeviceName;

        public void InitStart()
        {
            Write(S2MM_VDMACR, VDMACR_RESET);
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            while ((Read(S2MM_VDMACR) & VDMACR_RESET) != 0)
            {
                if (stopwatch.ElapsedMilliseconds > ResetTimeoutMilliseconds)
                {
                    throw new System.Exception($"{m_config.DeviceName}: VDMA reset did not complete.");
                }
            }

            Write(S2MM_FRMSTORE, m_config.FrameStoreNum);
            for (uint i = 0; i < m_config.FrameStoreNum; i++)
            {
                Write(S2MM_START_ADDRESS + 4 * i, m_config.BufferStartAddr + i * m_config.BufferImageStride);
            }
            Write(S2MM_VDMACR, VDMACR_RUN_STOP | VDMACR_CIRCULAR_PARK);
            Write(S2MM_FRMDLY_STRIDE, m_config.Hsize);
            Write(S2MM_HSIZE, m_config.Hsize);
            // Writing the line count starts the transfers.
            Write(S2MM_VSIZE, m_config.Vsize);
            UpdatePointersAndResetErrors();
        }

        public void Stop()
        {
            m_fpgaMemoryAccess.ModifyAddress(m_config.BaseAddress, S2MM_VDMACR, 0, VDMACR_RUN_STOP);
        }

        public uint GetStatus()
        {
            return Read(S2MM_VDMASR);
        }

        public bool IsRunning(out uint status)
        {
            status = GetStatus();
            return (status & (VDMASR_HALTED | VDMASR_ERRORS)) == 0;
        }

        public bool IsBusy()
        {
            return (GetStatus() & VDMASR_HALTED) == 0 && (Read(S2MM_VDMACR) & VDMACR_RUN_STOP) != 0;
        }

        public void UpdatePointersAndResetErrors()
        {
            // The error bits clear when written with 1.
            Write(S2MM_VDMASR, GetStatus() & VDMASR_ERRORS);
            m_fpgaMemoryAccess.ModifyAddress(0, m_config.FramePtrAddress, m_config.FrameReadPtr << m_config.FramePtrShift, 0);
        }

        private uint Read(uint register)
        {
            return m_fpgaMemoryAccess.ReadAddress(m_config.BaseAddress, register);
        }

        private void Write(uint register, uint value)
        {
            m_fpgaMemoryAccess.WriteAddress(m_config.BaseAddress, register, value);
        }
    }
}
