/*
 * Names the 16-bit sensor register addresses and the bit masks used inside three of those
 * registers. Each enum member is a register address, with its decimal form in the trailing
 * comment. Each *_bits class gives ushort constants for the register of the same name, to be
 * combined with | and & before a register write. With a read-modify-write such as
 * I2CControllerSequencer.Modify, which clears clrBits and then ORs in setBits, a field mask goes
 * in clrBits and a field value goes in setBits, so only that field changes.
 */
namespace EvoInterfaceControl.AptinaControl
{
    /// <summary>
    /// Every address is even, and they rise in steps of 2 or more because each one names a 16-bit
    /// register. All of them fit in a ushort, so they are cast to ushort for an I2C access, which
    /// sends the high byte first; for example, RESET_REGISTER 0x301A goes out as 0x30 then 0x1A.
    /// </summary>
    internal enum AptinaRegisterAddresses
    {
        /// <summary>
        /// None = 0 lies outside the 0x3000–0x31F4 span of every other member, so it never equals a
        /// register address listed here.
        /// </summary>
        None = 0,
        ChipVersionReg = 0x3000, // 12288d
        Y_ADDR_START = 0x3002, // 12290d
        X_ADDR_START = 0x3004, // 12292d
        Y_ADDR_END = 0x3006, // 12294d
        X_ADDR_END = 0x3008, // 12296d
        FRAME_LENGTH_LINES = 0x300A, // 12298d
        LINE_LENGTH_PCK = 0x300C, // 12300d
        REVISION_NUMBER = 0x300E, // 12302d
        LOCK_CONTROL = 0x3010, // 12304d
        COARSE_INTEGRATION_TIME = 0x3012, // 12306d
        FINE_INTEGRATION_TIME = 0x3014, // 12308d
        COARSE_INTEGRATION_TIME_CB = 0x3016, // 12310d
        FINE_INTEGRATION_TIME_CB = 0x3018, // 12312d
        /// <summary>
        /// Its flags are in RESET_REGISTER_bits below.
        /// </summary>
        RESET_REGISTER = 0x301A, // 12314d
        IMAGE_MODE = 0x301C, // 12316d
        DATA_PEDESTAL = 0x301E, // 12318d
        GPI_STATUS = 0x3026, // 12326d
        ROW_SPEED = 0x3028, // 12328d
        VT_PIX_CLK_DIV = 0x302A, // 12330d
        VT_SYS_CLK_DIV = 0x302C, // 12332d
        PRE_PLL_CLK_DIV = 0x302E, // 12334d
        PLL_MULTIPLIER = 0x3030, // 12336d
        DIGITAL_BINNING = 0x3032, // 12338d
        FRAME_COUNT = 0x303A, // 12346d
        FRAME_STATUS = 0x303C, // 12348d
        READ_MODE = 0x3040, // 12352d
        DARK_CONTROL = 0x3044, // 12356d
        FLASH = 0x3046, // 12358d
        GREEN1_GAIN = 0x3056, // 12374d
        BLUE_GAIN = 0x3058, // 12376d
        RED_GAIN = 0x305A, // 12378d
        GREEN2_GAIN = 0x305C, // 12380d
        GLOBAL_GAIN = 0x305E, // 12382d
        EMBEDDED_DATA_CTRL = 0x3064, // 12388d
        DATAPATH_SELECT = 0x306E, // 12398d
        TEST_PATTERN_MODE = 0x3070, // 12400d
        TEST_DATA_RED = 0x3072, // 12402d
        TEST_DATA_GREENR = 0x3074, // 12404d
        TEST_DATA_BLUE = 0x3076, // 12406d
        TEST_DATA_GREENB = 0x3078, // 12408d
        TEST_RAW_MODE = 0x307a, // 12410d
        SEQ_DATA_PORT = 0x3086, // 12422d
        SEQ_CTRL_PORT = 0x3088, // 12424d
        X_ADDR_START_CB = 0x308A, // 12426d
        Y_ADDR_START_CB = 0x308C, // 12428d
        X_ADDR_END_CB = 0x308E, // 12430d
        Y_ADDR_END_CB = 0x3090, // 12432d
        X_EVEN_INC = 0x30A0, // 12448d
        X_ODD_INC = 0x30A2, // 12450d
        Y_EVEN_INC = 0x30A4, // 12452d
        Y_ODD_INC = 0x30A6, // 12454d
        Y_ODD_INC_CB = 0x30A8, // 12456d
        FRAME_LENGTH_LINES_CB = 0x30AA, // 12458d
        FRAME_EXPOSURE = 0x30AC, // 12460d
        DIGITAL_TEST = 0x30B0, // 12464d
        TEMPSENS_DATA = 0x30B2, // 12466d
        TEMPSENS_CTRL = 0x30B4, // 12468
        GREEN1_GAIN_CB = 0x30BC, // 12476d
        BLUE_GAIN_CB = 0x30BE, // 12478d
        RED_GAIN_CB = 0x30C0, // 12480d
        GREEN2_GAIN_CB = 0x30C2, // 12482d
        GLOBAL_GAIN_CB = 0x30C4, // 12484d
        TEMPSENS_CALIB1 = 0x30c6, // 12486d
        TEMPSENS_CALIB2 = 0x30c8, // 12488d
        TEMPSENS_CALIB3 = 0x30ca, // 12490d
        TEMPSENS_CALIB4 = 0x30cc, // 12492d
        COLUMN_CORRECTION = 0x30D4, // 12500d
        AE_CTRL_REG = 0x3100, // 12544d
        AE_LUMA_TARGET_REG = 0x3102, // 12546d
        AE_MIN_EV_STEP_REG = 0x3108, // 12552d
        AE_MAX_EV_STEP_REG = 0x310A, // 12554d
        AE_DAMP_OFFSET_REG = 0x310C, // 12556d
        AE_DAMP_GAIN_REG = 0x310E, // 12558d
        AE_DAMP_MAX_REG = 0x3110, // 12560d
        AE_MAX_EXPOSURE_REG = 0x311C, // 12572d
        AE_MIN_EXPOSURE_REG = 0x311E, // 12574d
        AE_DARK_CUR_THRESH_REG = 0x3124, // 12580d
        AE_CURRENT_GAINS = 0x312A, // 12586d
        AE_ROI_X_START_OFFSET = 0x3140, // 12608d
        AE_ROI_Y_START_OFFSET = 0x3142, // 12610d
        AE_ROI_X_SIZE = 0x3144, // 12612d
        AE_ROI_Y_SIZE = 0x3146, // 12614d
        AE_MEAN_L = 0x3152, // 12626d
        AE_COARSE_INTEGRATION_TIME = 0x3164, // 12644d
        AE_AG_EXPOSURE_HI = 0x3166, // 12646d
        AE_AG_EXPOSURE_LO = 0x3168, // 12648d
        DELTA_DK_LEVEL = 0x3180, // 12680d
        HISPI_TIMING = 0x31C0, // 12736d
        HISPI_CONTROL_STATUS = 0x31C6, // 12742d
        HISPI_CRC_0 = 0x31C8, // 12744d
        HISPI_CRC_1 = 0x31CA, // 12746d 
        HISPI_CRC_2 = 0x31CC, // 12748d
        HISPI_CRC_3 = 0x31CE, // 12750d
        STAT_FRAME_ID = 0x31D2, // 12754d
        I2C_WRT_CHECKSUM = 0x31D6, // 12758d
        HORIZONTAL_CURSOR_POSITION = 0x31E8, // 12776d
        VERTICAL_CURSOR_POSITION = 0x31EA, // 12778d
        HORIZONTAL_CURSOR_WIDTH = 0x31EC, // 12780d
        VERTICAL_CURSOR_WIDTH = 0x31EE, // 12782d
        I2C_IDS = 0x31F4, // 12796d

    }

    /// <summary>
    /// Masks for COLUMN_CORRECTION: the three top bits are single flags, while COLCORR_ROWS is a
    /// four-bit field.
    /// </summary>
    internal static class COLUMN_CORRECTION_bits
    {
        /// <summary>
        /// (1 &lt;&lt; 4) - 1 = 0x000F, a mask over bits 0–3 that holds a value from 0 to 15 rather
        /// than one flag.
        /// </summary>
        public const ushort COLCORR_ROWS = (1 << 4) - 1;
        public const ushort DOUBLE_SAMPLES = 1 << 13;
        public const ushort DOUBLE_RANGE = 1 << 14;
        public const ushort ENABLE = 1 << 15;
    }

    internal static class DIGITAL_TEST_bits
    {
        /// <summary>
        /// 0x0030 covers bits 4–5. GAIN1x to GAIN8x are the four values of this field, and GAIN8x
        /// equals the full mask.
        /// </summary>
        public const ushort COL_GAIN = (1 << 5) | (1 << 4);
        public const ushort MONO_CHROME = 1 << 7;
        /// <summary>
        /// 0x0300 covers bits 8–9. The GAIN1x–GAIN8x values sit at bits 4–5, so they line up with
        /// COL_GAIN only.
        /// </summary>
        public const ushort COL_GAIN_CB = 1 << 9 | 1 << 8;
        /// <summary>
        /// 0 &lt;&lt; 4 is 0, so selecting 1x means clearing the field. Modify(addr, GAIN1x,
        /// COL_GAIN) leaves bits 4–5 at 0, and Modify(addr, GAIN4x, COL_GAIN) turns 0x0035 into
        /// 0x0025.
        /// </summary>
        public const ushort GAIN1x = 0 << 4;
        public const ushort GAIN2x = 1 << 4;
        public const ushort GAIN4x = 1 << 5;
        public const ushort GAIN8x = 1 << 5 | 1 << 4;
        public const ushort ENABLE_SHORT_LLPCK = 1 << 10;
        public const ushort CONTEXT_B = 1 << 13;
        public const ushort PLL_COMPLETE_BYPASS = 1 << 14;
    }

    /// <summary>
    /// Single-bit flags for RESET_REGISTER, each a distinct power of two, so several can be ORed
    /// into one write value; for example, RESET | STREAM = 0x0005.
    /// </summary>
    internal static class RESET_REGISTER_bits
    {
        public const ushort RESET = 1 << 0;
        public const ushort RESTART = 1 << 1;
        public const ushort STREAM = 1 << 2;
        public const ushort LOCK_REG = 1 << 3;
        public const ushort STDBY_EOF = 1 << 4;
        public const ushort DRIVE_PINS = 1 << 6;
        public const ushort PARALLEL_EN = 1 << 7;
        public const ushort GPI_EN = 1 << 8;
        public const ushort MASK_BAD = 1 << 9;
        public const ushort RESTART_BAD = 1 << 10;
        public const ushort FORCED_PLL_ON = 1 << 11;
        public const ushort SMIA_SERIALISER_DIS = 1 << 12;
        public const ushort GROUPED_PARAMETER_HOLD = 1 << 15;
    }
}
