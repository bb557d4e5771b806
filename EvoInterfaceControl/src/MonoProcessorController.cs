/*
 * Sets up and tunes the mono LogiISP image processor through registers at offsets from
 * MONO_PROCESSOR_CONTROLLER_BASE. The constructor calls Init, so creating an instance already
 * touches hardware. Init first throws unless the GPIO0 mono-enable bit is set. It then pulses the
 * control register's software-reset bit, logs the version and enables the blocks listed in
 * ISP_BLOCKS_ENABLED. Next it reads and writes back their status and error registers, logs debug
 * counters and writes the DPC thresholds. DPC parameters are written between a control write that
 * sets only the enable bit and one that adds the register-update bit.
 */
using EvoInterfaceControl.Utilities;
using System;

namespace EvoInterfaceControl
{
    internal class MonoProcessorController
    {
        /// <summary>
        /// Offsets below are relative to the controller base. Each *_BASE_ROFF picks a block 0x1000
        /// apart, and the *_ROFF values inside a block are added to that block base.
        /// </summary>
        private const uint ISP_MODULE_DIST_USED = 0x1000;
        private const uint ISP_REG_DIST_USED = 0x00000004;
        private const uint ISP_MODULE_NUM = 0x0000000D;
        private const uint ISP_COMMON_BASE_ROFF = 0x000;
        private const uint ISP_DPC_BASE_ROFF = 0x1000;
        private const uint ISP_CFA_BASE_ROFF = 0x2000;
        private const uint ISP_INCR_BASE_ROFF = 0x3000;
        private const uint ISP_INYCC2RGB_BASE_ROFF = 0x4000;
        private const uint ISP_STATS_BASE_ROFF = 0x5000;
        private const uint ISP_CCM_BASE_ROFF = 0x6000;
        private const uint ISP_GAMMA_BASE_ROFF = 0x7000;
        private const uint ISP_RGB2YCC_BASE_ROFF = 0x8000;
        private const uint ISP_ENHCR_BASE_ROFF = 0x9000;
        private const uint ISP_ENHANCE_BASE_ROFF = 0xA000;
        private const uint ISP_MANR_BASE_ROFF = 0xB000;
        private const uint ISP_CR_BASE_ROFF = 0xC000;
        private const uint ISP_YCC2RGB_BASE_ROFF = 0xD000;

        private const uint ISP_CTRL_ROFF = 0x00;
        private const uint ISP_STAT_ROFF = 0x04;
        private const uint ISP_ERR_ROFF = 0x08;
        private const uint ISP_IRQ_ROFF = 0x0C;
        private const uint ISP_VER_ROFF = 0x10;
        private const uint ISP_DEBUG_0_ROFF = 0x14;
        private const uint ISP_DEBUG_1_ROFF = 0x18;
        private const uint ISP_DEBUG_2_ROFF = 0x1C;
        private const uint ISP_ACT_SIZE_ROFF = 0x20;

        private const uint ISP_DPC_CTRL_ROFF = 0x00;
        private const uint ISP_DPC_STAT_ROFF = 0x04;
        private const uint ISP_DPC_ERR_ROFF = 0x08;
        private const uint ISP_DPC_IRQ_ROFF = 0x0C;
        private const uint ISP_DPC_VER_ROFF = 0x10;
        private const uint ISP_DPC_SYSDEB0_ROFF = 0x14;
        private const uint ISP_DPC_SYSDEB1_ROFF = 0x18;
        private const uint ISP_DPC_SYSDEB2_ROFF = 0x1C;
        private const uint ISP_DPC_THRESH_TEMP_VAR_ROFF = 0x100;
        private const uint ISP_DPC_THRESH_SPAT_VAR_ROFF = 0x104;
        private const uint ISP_DPC_THRESH_PIX_AGE_ROFF = 0x108;
        private const uint ISP_DPC_NUM_CAND_ROFF = 0x10C;
        private const uint ISP_DPC_NUM_DEFECT_ROFF = 0x110;

        private const uint ISP_CTRL_SW_ENABLE_MASK = 0x00000001;
        private const uint ISP_CTRL_REG_UPDATE_MSK = 0x00000002;
        private const uint ISP_CTRL_BYPASS_MSK = 0x00000010;
        private const uint ISP_CTRL_TEST_PAT_MSK = 0x00000020;
        private const uint ISP_CTRL_FRAME_SYNC_RST_MSK = 0x40000000;
        private const uint ISP_CTRL_SW_RST_MSK = 0x80000000;

        private const uint BYPASS_ON = 0x00000001;
        private const uint BYPASS_OFF = 0;

        private const uint ISP_STAT_PROC_STARTED_MSK = 0x00000001;
        private const uint ISP_STAT_EOF_MSK = 0x00000002;
        private const uint ISP_STAT_SLAVE_ERROR_MSK = 0x00010000;

        private const uint ISP_ERR_SLAVE_EOL_EARLY_MSK = 0x00000001;
        private const uint ISP_ERR_SLAVE_EOL_LATE_MSK = 0x00000002;
        private const uint ISP_ERR_SLAVE_SOF_EARLY_MSK = 0x00000004;
        private const uint ISP_ERR_SLAVE_SOF_LATE_MSK = 0x00000008;

        private const uint ISP_IRQ_EN_ALL_MSK = 0xFFFFFFFF;
        private const uint ISP_IRQ_FRAME_START_MSK = 0x00000001;
        private const uint ISP_IRQ_FRAME_END_MSK = 0x00000002;
        private const uint ISP_IRQ_SLAVE_ERROR_MSK = 0x00010000;

        private const uint ISP_VER_REV_NUM_MSK = 0x000000FF;
        private const uint ISP_VER_PATCH_ID_MSK = 0x00000F00;
        private const uint ISP_VER_REV_MSK = 0x0000F000;
        private const uint ISP_VER_MINOR_MSK = 0x000F0000;
        private const uint ISP_VER_MAJOR_MSK = 0x00F00000;

        private const uint CTRL_REG_INITIAL_STATE = 0;
        private const int DataBandWidth = 10;
        private const double Epsilon = 0.0001;

        /// <summary>
        /// Holds only the DPC block base (0x1000 equals ISP_DPC_BASE_ROFF), so the loops in Init
        /// and SetAllIspBypass touch that block alone.
        /// </summary>
        private static readonly uint[] ISP_BLOCKS_ENABLED = { 0x1000 };

        private readonly IFpgaMemoryAccess m_fpgaMemoryAccess;

        /// <summary>
        /// Initializes a new instance of the <see cref="MonoProcessorController"/> class.
        /// </summary>
        /// <param name="monoPipelineParameters">parameters for the register of MONO pipeline</param>
        public MonoProcessorController(IFpgaMemoryAccess fpgaMemoryAccess, GpioAccess gpioAccess, MonoPipelineParameters monoPipelineParameters)
        {
            m_fpgaMemoryAccess = fpgaMemoryAccess;
            Init(gpioAccess, monoPipelineParameters);
        }

        /// <summary>
        /// Reads the three debug registers of the block at base+0x14, +0x18 and +0x1C, and logs
        /// them in hex.
        /// </summary>
        public void GetBlockDebugInfo(uint blockBaseAddress, out uint frameCounter, out uint lineCounter, out uint pixelCounter)
        {
            frameCounter = Read(blockBaseAddress + ISP_DEBUG_0_ROFF);
            lineCounter = Read(blockBaseAddress + ISP_DEBUG_1_ROFF);
            pixelCounter = Read(blockBaseAddress + ISP_DEBUG_2_ROFF);

            Log.LogDebug(
                $@"[GetBlockDebugInfo] Block: 0x{blockBaseAddress:X}, frame_cnt: 0x{frameCounter:X}, line_cnt: 0x{lineCounter:X}, pixel_cnt: 0x{pixelCounter:X}");
        }

        /// <summary>
        /// Reads the version register of the block at offset 0 and takes three 5-bit fields at bits
        /// 10, 5 and 0. For example, 0x0C43 gives 3.2.3.
        /// </summary>
        public Version GetIspVersion()
        {
            var uint32Value = Read(ISP_VER_ROFF);

            var major = ((uint32Value >> 10) & 0x1F);
            var minor = ((uint32Value >> 5) & 0x1F);
            var patchId = (uint32Value & 0x1F);

            var version = new Version(
                (int)major, // Additional parse need to be validated with the version that the FPGA contains
                (int)minor,
                (int)patchId);

            return version;
        }

        /// <summary>
        /// The read status and error values are written back to the same registers as this method's
        /// reset step. The result is true if status bit 0x10000 or any of the low four error bits
        /// is set; for example, an error value of 0x4 returns true.
        /// </summary>
        public bool GetResetStatusErrors(uint blockBaseAddress, out uint status, out uint error)
        {
            status = Read(blockBaseAddress + ISP_STAT_ROFF);
            error = Read(blockBaseAddress + ISP_ERR_ROFF);
            Write(blockBaseAddress + ISP_STAT_ROFF, status);
            Write(blockBaseAddress + ISP_ERR_ROFF, error);

            var anErrorOccurred = (status & ISP_STAT_SLAVE_ERROR_MSK) != 0 || (error & 0xF) != 0;
            Log.LogDebug($@"[GetResetStatusErrors] Block: 0x{blockBaseAddress:X}, Status: 0x{status:X}, Errors: 0x{error:X}");
            return anErrorOccurred;
        }

        public void SetAllIspBypass(bool bypass)
        {
            // Bit 0 is always set, and the bypass bit 0x10 is added when bypass is requested, so
            // the written value is 0x11 or 0x01.
            var onOff = (uint)((BYPASS_ON) | (bypass ? ISP_CTRL_BYPASS_MSK : BYPASS_OFF));
            foreach (var blockAddress in ISP_BLOCKS_ENABLED)
            {
                Write(blockAddress, onOff);
            }
        }

        public void UpdateDcpParameters(MonoPipelineParameters monoPipelineParameters)
        {
            // Use the register update functionallity
            BlockRegistersModificationStart(ISP_DPC_BASE_ROFF);
            Write(ISP_DPC_THRESH_SPAT_VAR_ROFF + ISP_DPC_BASE_ROFF, monoPipelineParameters.spatialVar);
            Write(ISP_DPC_THRESH_TEMP_VAR_ROFF + ISP_DPC_BASE_ROFF, monoPipelineParameters.temporalVar);
            Write(ISP_DPC_THRESH_PIX_AGE_ROFF + ISP_DPC_BASE_ROFF, monoPipelineParameters.pixelAge);
            BlockRegistersModificationFinished(ISP_DPC_BASE_ROFF);
        }

        internal void Init(GpioAccess gpioAccess, MonoPipelineParameters monoPipelineParameters)
        {
            if ((gpioAccess.Read(GpioAccess.GPIO0) & GpioAccess.GPIO0_LOGIISP_MONO_EN) == 0)
            {
                throw new Exception(
                    $@"{nameof(GpioAccess)}.{nameof(GpioAccess.GPIO0_LOGIISP_MONO_EN)} must be enabled to access Logiisp Mono");
            }

            // Software reset followed by a write of 0 to leave the control register in its initial
            // state, with a short sleep after each write.
            Write(ISP_CTRL_ROFF, ISP_CTRL_SW_RST_MSK);
            SleepUtilities.Sleep(1);
            Write(ISP_CTRL_ROFF, CTRL_REG_INITIAL_STATE);
            SleepUtilities.Sleep(1);

            // Make sure that all logiisp blocks are enabled
            var version = GetIspVersion();
            Log.LogInformation($@"[mono_processor_init] Mono Processor (LogiISP) version: {version}");

            foreach (var blockAddress in ISP_BLOCKS_ENABLED)
            {
                // Writes 1 to the control register of each listed block, which is the
                // software-enable bit.
                Write(blockAddress, value: 1);
            }

            //// Make sure that the error status is cleared
            foreach (var blockAddress in ISP_BLOCKS_ENABLED)
            {
                // Called for its register write-back and its logging; the out values are
                // discarded.
                GetResetStatusErrors(blockAddress, out var status, out var error);
                GetBlockDebugInfo(blockAddress, out var frameCounter, out var lineCounter, out var pixelCounter);
            }

            UpdateDcpParameters(monoPipelineParameters);
        }

        private void BlockRegistersModificationStart(uint blockBaseAddress)
        {
            //// Start register update
            Write(blockBaseAddress, ISP_CTRL_SW_ENABLE_MASK);
        }

        private void BlockRegistersModificationFinished(uint blockBaseAddress)
        {
            //// Continue working
            Write(blockBaseAddress, ISP_CTRL_SW_ENABLE_MASK | ISP_CTRL_REG_UPDATE_MSK);
        }

        /// <summary>
        /// Accepts values in the open range (-8, 8) and scales by 2^14; for example, 1.0 becomes
        /// 16384.
        /// </summary>
        private static uint CoefficientsTooUint32(double value)
        {
            if (value >= 8 || value <= -8)
            {
                throw new Exception("CCM coefficients value must be between -8 and 8 ");
            }

            return (uint)(value * (1 << 14));
        }

        private static short PreMultiplierToUint16(double preMultiplierFactor)
        {
            // Check for out of bounds.
            // number is a 4-bit signed integer with 12-bit fractionpart.
            if (preMultiplierFactor < 0 || preMultiplierFactor * (1 << 12) > 0x7FFF)
            {
                throw new Exception("Overflow in pre-multiplier.");
            }

            return (short)Math.Round(preMultiplierFactor * (1 << 12));
        }

        private uint Read(uint address)
        {
            return m_fpgaMemoryAccess.ReadAddress(baseAddress: FpgaMemoryAccess.MONO_PROCESSOR_CONTROLLER_BASE, address);
        }

        private static uint RoffsetTooUint32(double value)
        {
            // Accepts [-1024, 1024) for the 10-bit DataBandWidth and truncates toward zero by the
            // cast; for example, 512.7 becomes 512.
            if (value >= Math.Pow(2, DataBandWidth) || value < -Math.Pow(2, DataBandWidth))
            {
                throw new Exception(
                    $"CCM coefficients value must be between -2^data_width and 2^data_width ");
            }

            return (uint)value;
        }

        private void Write(uint address, uint value)
        {
            m_fpgaMemoryAccess.WriteAddress(baseAddress: FpgaMemoryAccess.MONO_PROCESSOR_CONTROLLER_BASE, address, value);
        }

        /// <summary>
        /// Dynamic pixel correction thresholds written by UpdateDcpParameters; the constructor
        /// fills in defaults that callers can overwrite field by field.
        /// </summary>
        public class MonoPipelineParameters
        {
            public uint temporalVar;
            public uint spatialVar;
            public uint pixelAge;

            public MonoPipelineParameters()
            {
                temporalVar = 2;
                spatialVar = 6554;
                pixelAge = 1200;
            }
        }
    }
}
