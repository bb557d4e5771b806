/*
 * Reads the control and status registers of a DMA block in FPGA register space through the shared
 * memory access object. The constructor fixes one configuration record, with base address 0x10000
 * and name "Cdma". Each public getter passes that record to a private reader, which calls
 * ReadAddress with the base address and a register offset. Nothing is cached, so every call reads
 * the hardware again.
 */
namespace EvoInterfaceControl
{
    /// <summary>
    /// Per-device record pairing a display name with the base address that register offsets are
    /// relative to.
    /// </summary>
    class FpgaCdmaConfig
	{
		public string DeviceName;
        public uint BaseAddress;
	}

    class CdmaController
    {
        #region Constants
        // Registers and Register Masks for FPGA_cdma
        private const uint FPGACDMA_BASE_ADDRESS = 0x00000000 + 0x00010000;

        private const uint FPGACDMA_CR_OFFSET = 0x00000000;
        private const uint FPGACDMA_SR_OFFSET = 0x00000004;
        private const uint FPGACDMA_CURDESC_PNTR_OFFSET = 0x00000008;

        /// <summary>
        /// Bit masks for the control register word returned by GetConfig.
        /// </summary>
        private const uint FPGACDMA_CR_TAILPNTR_EN_MASK = 0x00000002;    /* Tail Pointer Enable Control */
        private const uint FPGACDMA_CR_RESET_MASK = 0x00000004;          /* Core Reset */
        private const uint FPGACDMA_CR_SGMODE_MASK = 0x00000008;         /* Descriptor/Unique transfer mode select */
        private const uint FPGACDMA_CR_IOC_IRQEN_MASK = 0x00001000;      /* IOC Interrupt Enable */
        private const uint FPGACDMA_CR_DLYCNT_IRQEN_MASK = 0x00002000;   /* Delay Interrupt Enable */
        private const uint FPGACDMA_CR_ERR_IRQEN_MASK = 0x00004000;      /* Error Interrupt Enable */
        private const uint FPGACDMA_CR_IRQTHRESHOLD_CNT_MASK = 0x00FF0000; /* Interrupt Coalesce Threshold LSB */
        private const uint FPGACDMA_CR_IRQDELAY_CNT_MASK = 0xFF000000;     /* Interrupt Delay Timeout Threshold LSB */

        /// <summary>
        /// Status register bits. The error mask 0x770 is the OR of the six error bits 0x10, 0x20,
        /// 0x40, 0x100, 0x200 and 0x400, so a nonzero AND with GetStatus means at least one error
        /// flag is set.
        /// </summary>
        private const uint FPGACDMA_SR_HALTED_MASK = 0x00000001;         /* DMA Channel Halted */
        private const uint FPGACDMA_SR_ERR_DMAINT_MASK = 0x00000010;     /* DMA Internal Error Interrupt */
        private const uint FPGACDMA_SR_ERR_DMASLV_MASK = 0x00000020;     /* DMA Slave Error Interrupt */
        private const uint FPGACDMA_SR_ERR_DMADEC_MASK = 0x00000040;     /* DMA Decode Error Interrupt */
        private const uint FPGACDMA_SR_ERR_SGINT_MASK = 0x00000100;      /* SG Internal Error Interrupt */
        private const uint FPGACDMA_SR_ERR_SGSLV_MASK = 0x00000200;      /* SG Slave Error Interrupt */
        private const uint FPGACDMA_SR_ERR_SGDEC_MASK = 0x00000400;      /* SG Decode Error Interrupt */
        private const uint FPGACDMA_SR_ERR_ALL_MASK = 0x00000770;        /* Error Set Mask */
        #endregion

        #region Private fields

		readonly IFpgaMemoryAccess m_fpgaMemoryAccess;
        readonly FpgaCdmaConfig m_config;

        #endregion

        #region Public fields

        /// <summary>
        /// Copied from the configuration's device name in the constructor, so it is always "Cdma".
        /// </summary>
        public readonly string Name;

        #endregion

        public CdmaController(IFpgaMemoryAccess fpgaMemoryAccess)
        {
            m_fpgaMemoryAccess = fpgaMemoryAccess;
            m_config = new FpgaCdmaConfig
            {
                BaseAddress = FPGACDMA_BASE_ADDRESS,
                DeviceName = "Cdma",
            };
            Name = m_config.DeviceName;
        }

        /// <summary>
        /// Returns the raw status register word at offset 4; decode it with the SR masks.
        /// </summary>
        public uint GetStatus()
        {
            return GetStatus(m_config);
        }

        /// <summary>
        /// Returns the raw control register word at offset 0; decode it with the CR masks.
        /// </summary>
        public uint GetConfig()
        {
            return GetConfig(m_config);
        }

        uint GetStatus(FpgaCdmaConfig cdmaCfg)
		{
            var val = m_fpgaMemoryAccess.ReadAddress(cdmaCfg.BaseAddress, FPGACDMA_SR_OFFSET);
            return val;
        }

        uint GetConfig(FpgaCdmaConfig cdmaCfg)
        {
            var val = m_fpgaMemoryAccess.ReadAddress(cdmaCfg.BaseAddress, FPGACDMA_CR_OFFSET);
            return val;
        }


        void PrintDebug(ref FpgaCdmaConfig cdmaCfg, uint imagePtr, int bufferedImageCount)
        {
            var cr = m_fpgaMemoryAccess.ReadAddress(cdmaCfg.BaseAddress, FPGACDMA_CR_OFFSET);
            var sr = m_fpgaMemoryAccess.ReadAddress(cdmaCfg.BaseAddress, FPGACDMA_SR_OFFSET);
            Log.LogDebug($"[printDebug] {cdmaCfg.DeviceName} ,CR: 0x{cr:X},SR: 0x{sr:X}, imagePtr: {imagePtr:X}, bufferedImageCount: {bufferedImageCount}");
        }
    }
}
