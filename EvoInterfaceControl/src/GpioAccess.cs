using System;

namespace EvoInterfaceControl
{
    internal class GpioAccess
    {
        public const uint GPIO0 = 0x0000;
        public const uint GPIO0_DIR = 0x0004;
        public const uint GPIO0_1 = 0x0008;

        public static readonly uint[] GPIO0_S1_PWR_EN = { 0x00000001, 0x00000002, 0x00000004 };
        public static readonly uint[] GPIO0_S2_PWR_EN = { 0x00000008, 0x00000010, 0x00000020 };
        public const uint GPIO0_LOGIISP_MONO_EN = 0x00000040u;
        public const uint FLASH1_OE1 = 0x00000080u;
        public const uint FLASH3_OE2 = 0x00000100u;
        public static readonly uint[] LPR_ASSY_VERSION = { 0x00000200u, 0x00000400u, 0x00000800u, };
        public const uint LPR_CS_N_IN = 0x00001000u;
        public const uint CTX_CS_N_IN = 0x00002000;
        public static readonly uint[] CTX_ASSY_VERSION = { 0x4000, 0x8000, 0x00010000, };

        public static readonly uint[] GPIO0_TP_18 = { 0x02000000, 0x04000000 };
        public static readonly uint[] FPGA_PCB_VERSION = {0x08000000, 0x10000000, 0x20000000, 0x40000000, 0x80000000};

        public const uint GPIO0_COLOR_PIPE_EN = 0x00020000;
        public const uint GPIO0_LOGIISP_COLOR_EN = 0x00040000;
        public const uint GPIO0_LPR_RST_n = 0x00080000;
        public const uint GPIO0_LPR_EN_n = 0x00100000;
        public const uint GPIO0_CTX_EN_n = 0x00200000;
        public const uint GPIO0_STM_EN_n = 0x00400000;
        public const uint GPIO0_MONO_PIPE_EN = 0x00800000;
        public const uint GPIO0_CTX_RST_N = 0x01000000;

        private readonly FpgaMemoryZoneAccess m_fpgaMemoryAccess;

        public GpioAccess(IFpgaMemoryAccess fpgaMemoryAccess)
        {
            m_fpgaMemoryAccess = new FpgaMemoryZoneAccess(fpgaMemoryAccess, FpgaMemoryAccess.GPIO0_BASE);
        }

        /// <summary>
        /// Retrieves LPR PCB major and minor versions
        /// </summary>
        /// <returns><see cref="Version"/>Consisting of minor and major version parts: Minor 7 or lower, Major 1 or lower, </returns>
        public Version GetLprPcbVersion()
        {
            var readValue = Read(GPIO0);

            // minor and majors of the PCB version.
            // they are both 3 bits fields
            // initialized to an impossible value check future errors
            const uint minorMask = 0x7;
            const uint majorMask = 3;

            var minor = minorMask;
            var major = majorMask;

            // is LPR PCB electronics connected?
            if ((readValue & GPIO0_LPR_EN_n) != 0)
            {
                major = 1; //  yes, so it contains the major part
                minor = (readValue & (LPR_ASSY_VERSION[0] | LPR_ASSY_VERSION[1] | LPR_ASSY_VERSION[2])) >> 9;
            }
            else
            {
                // You are requesting the version without having the outputs to the LPR connected.
                throw new Exception(
                    "[GetLprPcbVersion] Requesting LprPcbVersion without FPGA outputs to the LPR DISABLED");
            }

            var version = new Version((int)major, (int)minor);

            return version;
        }

        /// <summary>
        /// Retrieves CTX PCB major and minor versions
        /// </summary>
        /// <returns><see cref="Version"/>Consisting of minor and major version parts: Minor 7 or lower, Major 1 or lower, </returns>
        public Version GetCtxPcbVersion()
        {
            var readValue = Read(GPIO0);

            // minor and majors of the PCB version.
            // they are both 3 bits fields
            // initialized to an impossible value check future errors
            const uint minorMask = 0x7;
            const uint majorMask = 0x3;

            var minor = minorMask;
            var major = majorMask;

            // is CTX PCB connected?
            if ((readValue & GPIO0_CTX_EN_n) != 0)
            {
                major = 1; //  yes, so it contains the major part 
                minor = (readValue & (CTX_ASSY_VERSION[0] | CTX_ASSY_VERSION[1] | CTX_ASSY_VERSION[2])) >> 14;
            }
            else
            {
                // You are requesting the version without having the outputs to the CTX connected.
                throw new Exception("[GetCtxPcbVersion] Requesting CtxPcbVersion without FPGA outputs to the CTX DISABLED");
            }

            var version = new Version((int)major, (int)minor);

            return version;
        }

        /// <summary>
        /// Retrieves if a wrong CTX PCB is connected
        /// </summary>
        /// <returns>value of GPIO for CTX_CS_N_IN & outputs enabled.</returns>
        public bool IsWrongCtxConnected()
        {
            var currentSetting = Read(GPIO0);

            var wrongCtxConnected = true;

            // check if CTX option bit is true else return true
            if ((currentSetting & GPIO0_CTX_EN_n) != 0)
            {
                wrongCtxConnected = (currentSetting & CTX_CS_N_IN) == CTX_CS_N_IN;
            }
            else
            {
                // You're asking for the CS_N_IN bit without having the outputs to the CTX connected
                throw new Exception("[IsWrongCTXConnected] Requesting aptina_cs_n" + 
                                    " without FPGA outputs to the CTX DISABLE");
            }

            return wrongCtxConnected;
        }

        /// <summary>
        /// Retrieves if a wrong LPR is connected
        /// </summary>
        /// <returns>value of GPIO for LPR_CS_N_IN & outputs enabled.</returns>
        public bool IsWrongLprConnected()
        {
            var currentSetting = Read(GPIO0);

            var wrongLprConnected = true;

            // check if LPR option bit is true else return true
            if ((currentSetting & GPIO0_LPR_EN_n) != 0)
            {
                wrongLprConnected = (currentSetting & LPR_CS_N_IN) != LPR_CS_N_IN;
            }
            else
            {
                // You're asking for the CS_N_IN bit without having the outputs to the Python connected
                throw new Exception("[IsWrongLprConnected] Requesting python_cs_n" + 
                                    " without FPGA outputs to the LPR DISABLE");
            }

            return wrongLprConnected;
        }

        public void ControlOutputEnable(uint outputNumber, bool enable)
        {
            uint flashMask;
            switch (outputNumber)
            {
                case 0:
                    flashMask = FLASH1_OE1;
                    break;
                case 1:
                    flashMask = FLASH3_OE2;
                    break;
                default:
                    throw new Exception("[ControlOutputEnable] Wrong output number required: " + outputNumber);
            }

            if (enable)
            {
                Modify(address: GPIO0, setBits: flashMask, clrBits: 0);
            }
            else
            {
                Modify(address: GPIO0, setBits: 0, clrBits: flashMask);
            }
        }

        /// <summary>
        /// Retrieves Main PCB minor and major versions
        /// </summary>
        /// <returns><see cref="Version"/>Consisting of minor and major version parts</returns>
        public Version GetFpgaPcbVersion()
        {
            var readValue = Read(GPIO0);

            // minor and majors of the PCB version.
            // initialized to an impossible value check future errors
            const uint minorMask = 0x7;
            const uint majorMask = 0x3;

            var minor = minorMask;
            var major = majorMask;

            // check GPIO0_27-GPIO0_28 for main version and GPIO_29-GPIO0_31 for minor version
            major = (readValue & (FPGA_PCB_VERSION[0] | FPGA_PCB_VERSION[1])) >> 27;
            minor = (readValue & (FPGA_PCB_VERSION[2] | FPGA_PCB_VERSION[3] | FPGA_PCB_VERSION[4])) >> 29;

            var version = new Version((int)major, (int)minor);

            return version;
        }

        public void Modify(uint address, uint setBits, uint clrBits)
        {
            m_fpgaMemoryAccess.Modify(address, setBits, clrBits);
        }

        public uint Read(uint address)
        {
            return m_fpgaMemoryAccess.Read(address);
        }

        public void Write(uint address, uint value)
        {
            m_fpgaMemoryAccess.Write(address, value);
        }
    }
}
