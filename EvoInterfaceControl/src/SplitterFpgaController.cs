/*
 * Programs a memory-mapped FPGA splitter through four registers at fixed offsets. Init writes the
 * stored control value to disable the block, sets error-reset and first-line bits, writes the
 * frame geometry, lets a derived class set up bypass, then ORs in reset-release and
 * interrupt-enable bits to enable it. The control value persists across writes, and derived
 * classes add temporary bits through WriteControlRegister's argument and poll the status register.
 */
namespace EvoInterfaceControl
{
    internal class SplitterFpgaController
    {
        /// <summary>
        /// Byte offsets within the zone that m_fpgaMemoryAccess addresses.
        /// </summary>
        private const uint SPLITTER_CONTROL_REG = 0x00;
        private const uint SPLITTER_STATUS_REG = 0x04;
        private const uint SPLITTER_LINES_PIXELS_REG = 0x08;
        private const uint SPLITTER_HEADER_FOOTER_REG = 0x0C;

        // SPLITTER_CONTROL_REG bit values
        private const uint SPLITTER_CONTROL_COLOR_RESETN_BIT = 0x00000001;
        private const uint SPLITTER_CONTROL_COLOR_FIRSTLINE_BIT = 0x00000002;
        private const uint SPLITTER_CONTROL_COLOR_RESETERRORS_ON_SOF = 0x00000004;
        private const uint SPLITTER_CONTROL_COLOR_RESETERRORS_ONCE = 0x00000008;
        protected const uint SPLITTER_CONTROL_BYPASS_NOW = 0x00000010;
        protected const uint SPLITTER_CONTROL_BYPASS_SYNC = 0x00000020;
        protected const uint SPLITTER_CONTROL_BYPASS_VALUE = 0x00000080;
        private const uint SPLITTER_CONTROL_FIFO_RST = 0x00000040;
        private const uint SPLITTER_CONTROL_BYP_RESETN_BIT = 0x00000100;
        private const uint SPLITTER_CONTROL_BYP_RESETERRORS_ON_SOF = 0x00000400;
        private const uint SPLITTER_CONTROL_BYP_RESETERRORS_ONCE = 0x00000800;
        private const uint SPLITTER_CONTROL_INT_ENA_FRAMEACTIVE_BIT =   0x00010000;
        private const uint SPLITTER_CONTROL_INT_ENA_LINES_UNDER_BIT =   0x00020000;
        private const uint SPLITTER_CONTROL_INT_ENA_LINES_OVER_BIT =    0x00040000;
        private const uint SPLITTER_CONTROL_INT_ENA_PIXELS_UNDER_BIT =  0x00080000;
        private const uint SPLITTER_CONTROL_INT_ENA_PIXELS_OVER_BIT =   0x00100000;
        private const uint SPLITTER_CONTROL_META_RESETN_BIT = 0x01000000;
        private const uint SPLITTER_CONTROL_META_RESETERRORS_ON_SOF = 0x04000000;
        private const uint SPLITTER_CONTROL_META_RESETERRORS_ONCE = 0x08000000;

        // SPLITTER_STATUS_REG bit values
        protected const uint SPLITTER_STATUS_COLOR_FRAMEACTIVE_BIT =      0x00000001;
        private const uint SPLITTER_STATUS_COLOR_LINES_UNDER_ERROR_BIT =    0x00000002;
        private const uint SPLITTER_STATUS_COLOR_LINES_OVER_ERROR_BIT =     0x00000004;
        private const uint SPLITTER_STATUS_COLOR_PIXELS_UNDER_ERROR_BIT =   0x00000008;
        private const uint SPLITTER_STATUS_COLOR_PIXELS_OVER_ERROR_BIT =    0x00000010;
        private const uint SPLITTER_STATUS_BYP_FRAMEACTIVE_BIT =      0x00000100;
        private const uint SPLITTER_STATUS_BYP_LINES_UNDER_ERROR_BIT =    0x00000200;
        private const uint SPLITTER_STATUS_BYP_LINES_OVER_ERROR_BIT =     0x00000400;
        private const uint SPLITTER_STATUS_BYP_PIXELS_UNDER_ERROR_BIT =   0x00000800;
        private const uint SPLITTER_STATUS_BYP_PIXELS_OVER_ERROR_BIT =    0x00001000;
        private const uint SPLITTER_STATUS_INT_FRAMEACTIVE_BIT =      0x00010000;
        private const uint SPLITTER_STATUS_INT_LINES_UNDER_ERROR_BIT =    0x00020000;
        private const uint SPLITTER_STATUS_INT_LINES_OVER_ERROR_BIT =     0x00040000;
        private const uint SPLITTER_STATUS_INT_PIXELS_UNDER_ERROR_BIT =   0x00080000;
        private const uint SPLITTER_STATUS_INT_PIXELS_OVER_ERROR_BIT =    0x00100000;
        /// <summary>
        /// Equals 0x01000000, bit 24, built by shifting 0x100 left by 16.
        /// </summary>
        protected const uint SPLITTER_STATUS_BYP = 0x00000100 << 16;

        /// <summary>
        /// The base control word. WriteControlRegister ORs any extra bits onto it for that one
        /// write only, so the extras are not kept for later writes.
        /// </summary>
        private uint m_controlRegisterInitValue;
        private readonly FpgaMemoryZoneAccess m_fpgaMemoryAccess;

        public SplitterFpgaController(FpgaMemoryZoneAccess fpgaMemoryAccess)
        {
            m_fpgaMemoryAccess = fpgaMemoryAccess;
        }

        public void Init(VdmaController.ImageSize imageSize, IVdmaVerifier verifier)
        {
            //
            // Reset splitter
            //

            // Disable to ensure its actually disabled
            WriteControlRegister();

            // Plain assignment rather than OR, so this start-up word replaces whatever an earlier
            // Init left in the field.
            m_controlRegisterInitValue =
                SPLITTER_CONTROL_COLOR_RESETERRORS_ON_SOF |
                SPLITTER_CONTROL_BYP_RESETERRORS_ON_SOF |
                SPLITTER_CONTROL_META_RESETERRORS_ON_SOF |
                SPLITTER_CONTROL_COLOR_FIRSTLINE_BIT;

            // Disable to ensure its ready to be setup
            WriteControlRegister();

            // Line count goes in the upper 16 bits and pixels per line minus one in the lower
            // bits; for example, 480 lines of 640 pixels gives 0x01E0027F.
            WriteRegister(SPLITTER_LINES_PIXELS_REG, (imageSize.Vsize << 16) | ((imageSize.Hsize - 1)));
            // Packs three fields: the total of lines, header and footer from bit 20, lines plus
            // header from bit 8, and header in the low 8 bits. With 480 lines, a 2-line header and
            // a 2-line footer this gives 0x1E41E202. The header must fit in 8 bits and lines plus
            // header in 12 bits, or the fields overlap.
            WriteRegister(SPLITTER_HEADER_FOOTER_REG, ((imageSize.Vsize + imageSize.Header + imageSize.Footer) << 20) |
                ((imageSize.Vsize + imageSize.Header) << 8) | (imageSize.Header));

            // Called while the splitter is still held disabled, after the geometry is written, so
            // a derived class can add bits before the enabling write.
            InitBypassIfNeeded(verifier);

            //
            // Enable splitter
            //              
            m_controlRegisterInitValue |= SPLITTER_CONTROL_COLOR_RESETN_BIT |
                                          SPLITTER_CONTROL_BYP_RESETN_BIT |
                                          SPLITTER_CONTROL_INT_ENA_FRAMEACTIVE_BIT |
                                          SPLITTER_CONTROL_META_RESETN_BIT;
            // Writes the stored word with the new bits included, so it takes the splitter out of
            // reset and turns on the frame-active interrupt.
            WriteControlRegister();
        }

        /// <summary>
        /// Does nothing here; derived classes can override it to set up bypass during Init.
        /// </summary>
        protected virtual void InitBypassIfNeeded(IVdmaVerifier verifier)
        {
        }

        protected uint ReadStatusRegister()
        {
            return m_fpgaMemoryAccess.Read(SPLITTER_STATUS_REG);
        }

        /// <summary>
        /// Called with no argument it writes only the stored word; a nonzero value adds bits to
        /// this one write.
        /// </summary>
        protected void WriteControlRegister(uint value = 0)
        {
            WriteRegister(SPLITTER_CONTROL_REG, m_controlRegisterInitValue | value);
        }

        private void WriteRegister(uint address, uint value)
        {
            m_fpgaMemoryAccess.Write(address, value);
        }
    }
}
