/*
 * Static routines that configure an image sensor by sending 16-bit register writes and set/clear
 * modifications through the registerAccess object each one receives; no state is kept between
 * calls. One routine sets a 1280x960 window and derives frame length from a requested frame rate,
 * and another sends a long fixed bring-up sequence by raw address. Others set clock dividers,
 * retrigger column correction, load one of two word lists into a single register, or apply small
 * fixed groups of values. Several block the calling thread with Thread.Sleep, from 100 ms up to
 * 700 ms per call.
 */
namespace EvoInterfaceControl.AptinaControl
{
    using EvoInterfaceControl.Utilities;
    using System;

    internal static class AptinaInitializer
    {
        /// <summary>
        /// Writes the window as inclusive bounds, rows 0..959 and columns 0..1279, which gives 960
        /// rows of 1280 pixels. It then derives frame length in lines as frameRateCoefficient /
        /// fps, with line length held at 1388. Example: fps 30 gives 1783.13, written as 1783, and
        /// fps 25 gives 2139.76, written as 2140. fps must be above about 0.816 (53494 / 65535) for
        /// the result to fit in the ushort value.
        /// </summary>
        public static void Aptina1280X960X25_30Fps(AptinaRegisterAccess registerAccess, double fps)
        {
            // Dividing this by fps gives the frame length in lines; nothing else here is derived
            // from it.
            const double frameRateCoefficient = 53494;
            registerAccess.Write(AptinaRegisterAddresses.Y_ADDR_START, 0);
            registerAccess.Write(AptinaRegisterAddresses.X_ADDR_START, 0);
            registerAccess.Write(AptinaRegisterAddresses.Y_ADDR_END, 959);
            registerAccess.Write(AptinaRegisterAddresses.X_ADDR_END, 1279);
            // Math.Round without a rounding mode sends an exact midpoint to the even neighbour, so
            // a quotient ending in exactly .5 can round down.
            ushort frameLenging = (ushort)Math.Round((frameRateCoefficient / fps));
            registerAccess.Write(AptinaRegisterAddresses.FRAME_LENGTH_LINES, frameLenging);
            // Line length is a constant, so the fps argument reaches the sensor only through the
            // frame-length write above.
            registerAccess.Write(AptinaRegisterAddresses.LINE_LENGTH_PCK, 1388);
            // Following Modify's setBits, clrBits parameter order, 0x0080 is passed as the bits to
            // set in DIGITAL_TEST and 0x0400 as the bits to clear.
            registerAccess.Modify(AptinaRegisterAddresses.DIGITAL_TEST, 0x80, 0x400);
            // The starting coarse integration time is fixed at 100 and is not scaled with fps.
            registerAccess.Write(AptinaRegisterAddresses.COARSE_INTEGRATION_TIME, 100);
            registerAccess.Write(AptinaRegisterAddresses.X_ODD_INC, 1);
            registerAccess.Write(AptinaRegisterAddresses.Y_ODD_INC, 1);
            registerAccess.Write(AptinaRegisterAddresses.READ_MODE, 0x0000);
        }

        /// <summary>
        /// Brings the sensor up for 1280x960 at 30 fps using only raw addresses, in groups
        /// separated by pauses of 200, 200, 200 and 100 ms, so a call blocks for at least 700 ms.
        /// Addresses 0x301A, 0x30D4 and 0x30B0 are written more than once, so the order of the
        /// lines is part of the configuration and must be kept.
        /// </summary>
        public static void Aptina1280X960X30FpsDavid(AptinaRegisterAccess registerAccess)
        {
            // 0x301A receives 0x00D9 and then 0x10D8 back to back, before 0x30D4 is written.
            registerAccess.Write(0x301A, 0x00D9);
            registerAccess.Write(0x301A, 0x10D8);
            registerAccess.Write(0x30D4, 0x6007);

            // Pause 200ms
            System.Threading.Thread.Sleep(200);

            // 0x301A alternates between 0x10D8 and 0x10DC, which differ only in bit 0x0004, the
            // same bit the column-correction routine below clears and sets in RESET_REGISTER. Each
            // change is followed by a 200 ms pause.
            registerAccess.Write(0x301A, 0x10DC);

            // Pause 200ms
            System.Threading.Thread.Sleep(200);

            registerAccess.Write(0x301A, 0x10D8);
            // 0x30D4 goes from 0x6007 to 0xE007, which sets only bit 0x8000. This is the same
            // two-step change of bit 0x8000 that the column-correction routine makes through its
            // named register.
            registerAccess.Write(0x30D4, 0xE007);

            // Pause 200ms
            System.Threading.Thread.Sleep(200);

            registerAccess.Write(0x301A, 0x10DC);
            registerAccess.Write(0x302C, 0x0002);
            registerAccess.Write(0x302A, 0x0005);
            registerAccess.Write(0x302E, 0x0002);
            registerAccess.Write(0x3030, 0x0037);
            registerAccess.Write(0x30B0, 0x0080);

            // Pause 100ms
            System.Threading.Thread.Sleep(100);

            // In decimal, 0x03BF and 0x04FF are 959 and 1279, the same end values the fps-based
            // routine writes for its window. 0x05DC and 0x0672 are 1500 and 1650.
            registerAccess.Write(0x3002, 0x0000);
            registerAccess.Write(0x3004, 0x0000);
            registerAccess.Write(0x3006, 0x03BF);
            registerAccess.Write(0x3008, 0x04FF);
            registerAccess.Write(0x300A, 0x05DC);
            registerAccess.Write(0x300C, 0x0672);
            // 0x30B0 gets 0x0080 both before and after the 100 ms pause.
            registerAccess.Write(0x30B0, 0x0080);
            // 0x0064 is 100, the same value the fps-based routine writes for coarse integration
            // time.
            registerAccess.Write(0x3012, 0x0064);
            registerAccess.Write(0x30A2, 0x0001);
            registerAccess.Write(0x30A6, 0x0001);
            registerAccess.Write(0x3040, 0x0000);
            registerAccess.Write(0x31C6, 0x0008);
            registerAccess.Write(0x3032, 0x0020);
            registerAccess.Write(0x3028, 0x0010);
            // The final write sets 0x301A to 0x005C, which differs from the 0x10DC written earlier
            // by clearing bits 0x1000 and 0x0080.
            registerAccess.Write(0x301A, 0x005C);
        }

        /// <summary>
        /// Runs one pattern twice: clear bit 0x0004 of RESET_REGISTER, change COLUMN_CORRECTION,
        /// wait 200 ms, then set bit 0x0004 again. The first pass sets 0x6000 and clears 0x8000;
        /// the second sets 0xE000 and clears nothing, so bit 0x8000 ends set. With three 200 ms
        /// sleeps the call blocks for about 600 ms.
        /// </summary>
        public static void AptinaColumnCorrectionReTriggering(AptinaRegisterAccess registerAccess)
        {
            registerAccess.Modify(AptinaRegisterAddresses.RESET_REGISTER, 0x0000, 0x0004);
            registerAccess.Modify(AptinaRegisterAddresses.COLUMN_CORRECTION, 0x6000, 0x8000);
            System.Threading.Thread.Sleep(200);
            registerAccess.Modify(AptinaRegisterAddresses.RESET_REGISTER, 0x0004, 0x0000);

            // Keeps bit 0x0004 set for 200 ms between the two passes before it is cleared again.
            System.Threading.Thread.Sleep(200);

            registerAccess.Modify(AptinaRegisterAddresses.RESET_REGISTER, 0X0000, 0X0004);
            registerAccess.Modify(AptinaRegisterAddresses.COLUMN_CORRECTION, 0XE000, 0X0000);
            System.Threading.Thread.Sleep(200);
            registerAccess.Modify(AptinaRegisterAddresses.RESET_REGISTER, 0X0004, 0X0000);
    }

        /// <summary>
        /// Chooses clock-divider values from the local clock constant. At 7500 the second branch
        /// runs and writes VT_SYS_CLK_DIV 2, VT_PIX_CLK_DIV 5, PRE_PLL_CLK_DIV 1 and PLL_MULTIPLIER
        /// 99. The branches differ only in pre-divider and multiplier (2 and 55 versus 1 and 99).
        /// Any other constant value writes none of the four and goes straight to the DIGITAL_TEST
        /// change.
        /// </summary>
        public static void AptinaPllConfig(AptinaRegisterAccess registerAccess)
        {

            const int AptinaClkHz = 7500;

            if (AptinaClkHz == 27000)
	{
		registerAccess.Write(AptinaRegisterAddresses.VT_SYS_CLK_DIV, 2);
		registerAccess.Write(AptinaRegisterAddresses.VT_PIX_CLK_DIV, 5);
		registerAccess.Write(AptinaRegisterAddresses.PRE_PLL_CLK_DIV, 2);
		registerAccess.Write(AptinaRegisterAddresses.PLL_MULTIPLIER, 55);
	}
	else if (AptinaClkHz == 7500)
	{
		registerAccess.Write(AptinaRegisterAddresses.VT_SYS_CLK_DIV, 2);
		registerAccess.Write(AptinaRegisterAddresses.VT_PIX_CLK_DIV, 5);
        registerAccess.Write(AptinaRegisterAddresses.PRE_PLL_CLK_DIV, 1);
        registerAccess.Write(AptinaRegisterAddresses.PLL_MULTIPLIER, 99);
    }
            // After the clock values, bit 0x4000 of DIGITAL_TEST is set with nothing cleared,
            // followed by a 100 ms pause before returning.
            registerAccess.Modify(AptinaRegisterAddresses.DIGITAL_TEST, 0x0000, 0x4000);
            System.Threading.Thread.Sleep(100);
        }

        /// <summary>
        /// After the 0x8000 write to 0x3088, streams a fixed list of 133 words into the single
        /// address 0x3086. Because every word goes to the same address, their order carries the
        /// content, so the list must be kept exactly as is.
        /// </summary>
        public static void LoadSequencerOriginal(AptinaRegisterAccess registerAccess)
        {
            /* Load sequencer registers with special timing pulses
             */
            registerAccess.Write(0x3088, 0x8000);
            registerAccess.Write(0x3086, 0x3227);
            registerAccess.Write(0x3086, 0x0101);
            registerAccess.Write(0x3086, 0x0F25);
            registerAccess.Write(0x3086, 0x0808);
            registerAccess.Write(0x3086, 0x0227);
            registerAccess.Write(0x3086, 0x0101);
            registerAccess.Write(0x3086, 0x0837);
            registerAccess.Write(0x3086, 0x2700);
            registerAccess.Write(0x3086, 0x0138);
            registerAccess.Write(0x3086, 0x2701);
            registerAccess.Write(0x3086, 0x013A);
            registerAccess.Write(0x3086, 0x2700);
            registerAccess.Write(0x3086, 0x0125);
            registerAccess.Write(0x3086, 0x0020);
            registerAccess.Write(0x3086, 0x3C25);
            registerAccess.Write(0x3086, 0x0040);
            registerAccess.Write(0x3086, 0x3427);
            registerAccess.Write(0x3086, 0x003F);
            registerAccess.Write(0x3086, 0x2500);
            registerAccess.Write(0x3086, 0x2037);
            registerAccess.Write(0x3086, 0x2540);
            registerAccess.Write(0x3086, 0x4036);
            registerAccess.Write(0x3086, 0x2500);
            registerAccess.Write(0x3086, 0x4031);
            registerAccess.Write(0x3086, 0x2540);
            registerAccess.Write(0x3086, 0x403D);
            registerAccess.Write(0x3086, 0x6425);
            registerAccess.Write(0x3086, 0x2020);
            registerAccess.Write(0x3086, 0x3D64);
            registerAccess.Write(0x3086, 0x2510);
            registerAccess.Write(0x3086, 0x1037);
            registerAccess.Write(0x3086, 0x2520);
            registerAccess.Write(0x3086, 0x2010);
            registerAccess.Write(0x3086, 0x2510);
            registerAccess.Write(0x3086, 0x100F);
            registerAccess.Write(0x3086, 0x2708);
            registerAccess.Write(0x3086, 0x0802);
            registerAccess.Write(0x3086, 0x2540);
            registerAccess.Write(0x3086, 0x402D);
            registerAccess.Write(0x3086, 0x2608);
            registerAccess.Write(0x3086, 0x280D);
            registerAccess.Write(0x3086, 0x1709);
            registerAccess.Write(0x3086, 0x2600);
            registerAccess.Write(0x3086, 0x2805);
            registerAccess.Write(0x3086, 0x26A7);
            registerAccess.Write(0x3086, 0x2807);
            registerAccess.Write(0x3086, 0x2580);
            registerAccess.Write(0x3086, 0x8029);
            registerAccess.Write(0x3086, 0x1705);
            registerAccess.Write(0x3086, 0x2500);
            registerAccess.Write(0x3086, 0x4027);
            registerAccess.Write(0x3086, 0x2222);
            registerAccess.Write(0x3086, 0x1616);
            registerAccess.Write(0x3086, 0x2726);
            registerAccess.Write(0x3086, 0x2617);
            registerAccess.Write(0x3086, 0x3626);
            registerAccess.Write(0x3086, 0xA617);
            registerAccess.Write(0x3086, 0x0326);
            registerAccess.Write(0x3086, 0xA417);
            registerAccess.Write(0x3086, 0x1F28);
            registerAccess.Write(0x3086, 0x0526);
            registerAccess.Write(0x3086, 0x2028);
            registerAccess.Write(0x3086, 0x0425);
            registerAccess.Write(0x3086, 0x2020);
            registerAccess.Write(0x3086, 0x2700);
            registerAccess.Write(0x3086, 0x2625);
            registerAccess.Write(0x3086, 0x0000);
            registerAccess.Write(0x3086, 0x171E);
            registerAccess.Write(0x3086, 0x2500);
            registerAccess.Write(0x3086, 0x0425);
            registerAccess.Write(0x3086, 0x0020);
            registerAccess.Write(0x3086, 0x2117);
            registerAccess.Write(0x3086, 0x121B);
            registerAccess.Write(0x3086, 0x1703);
            registerAccess.Write(0x3086, 0x2726);
            registerAccess.Write(0x3086, 0x2617);
            registerAccess.Write(0x3086, 0x2828);
            registerAccess.Write(0x3086, 0x0517);
            registerAccess.Write(0x3086, 0x1A26);
            registerAccess.Write(0x3086, 0x6017);
            registerAccess.Write(0x3086, 0xAE25);
            registerAccess.Write(0x3086, 0x0080);
            registerAccess.Write(0x3086, 0x2700);
            registerAccess.Write(0x3086, 0x2626);
            registerAccess.Write(0x3086, 0x1828);
            registerAccess.Write(0x3086, 0x002E);
            registerAccess.Write(0x3086, 0x2A28);
            registerAccess.Write(0x3086, 0x081E);
            registerAccess.Write(0x3086, 0x4127);
            registerAccess.Write(0x3086, 0x1010);
            registerAccess.Write(0x3086, 0x0214);
            registerAccess.Write(0x3086, 0x6060);
            registerAccess.Write(0x3086, 0x0A14);
            registerAccess.Write(0x3086, 0x6060);
            registerAccess.Write(0x3086, 0x0B14);
            registerAccess.Write(0x3086, 0x6060);
            registerAccess.Write(0x3086, 0x0C14);
            registerAccess.Write(0x3086, 0x6060);
            registerAccess.Write(0x3086, 0x0D14);
            registerAccess.Write(0x3086, 0x6060);
            registerAccess.Write(0x3086, 0x0217);
            registerAccess.Write(0x3086, 0x3C14);
            registerAccess.Write(0x3086, 0x0060);
            registerAccess.Write(0x3086, 0x0A14);
            registerAccess.Write(0x3086, 0x0060);
            registerAccess.Write(0x3086, 0x0B14);
            registerAccess.Write(0x3086, 0x0060);
            registerAccess.Write(0x3086, 0x0C14);
            registerAccess.Write(0x3086, 0x0060);
            registerAccess.Write(0x3086, 0x0D14);
            registerAccess.Write(0x3086, 0x0060);
            registerAccess.Write(0x3086, 0x0811);
            registerAccess.Write(0x3086, 0x2500);
            registerAccess.Write(0x3086, 0x1027);
            registerAccess.Write(0x3086, 0x0010);
            registerAccess.Write(0x3086, 0x2F6F);
            registerAccess.Write(0x3086, 0x0F3E);
            registerAccess.Write(0x3086, 0x2500);
            registerAccess.Write(0x3086, 0x0827);
            registerAccess.Write(0x3086, 0x0008);
            registerAccess.Write(0x3086, 0x3066);
            registerAccess.Write(0x3086, 0x3225);
            registerAccess.Write(0x3086, 0x0008);
            registerAccess.Write(0x3086, 0x2700);
            registerAccess.Write(0x3086, 0x0830);
            registerAccess.Write(0x3086, 0x6631);
            registerAccess.Write(0x3086, 0x3D64);
            registerAccess.Write(0x3086, 0x2508);
            registerAccess.Write(0x3086, 0x083D);
            registerAccess.Write(0x3086, 0xFF3D);
            registerAccess.Write(0x3086, 0x2A27);
            registerAccess.Write(0x3086, 0x083F);
            registerAccess.Write(0x3086, 0x2C00);
}
        /// <summary>
        /// Uses the same start write and target address as the routine above but streams a
        /// different list of 148 words.
        /// </summary>
        public static void LoadSequencer2015(AptinaRegisterAccess registerAccess)
        {
            /* Load sequencer registers with special timing pulses
             */
            registerAccess.Write(0x3088, 0x8000);
            // Both lists open with 0x3227 and 0x0101 and diverge from the third word on.
            registerAccess.Write(0x3086, 0x3227);
            registerAccess.Write(0x3086, 0x0101);
            registerAccess.Write(0x3086, 0x0841);
            registerAccess.Write(0x3086, 0x2568);
            registerAccess.Write(0x3086, 0x6808);
            registerAccess.Write(0x3086, 0x0F25);
            registerAccess.Write(0x3086, 0x0808);
            registerAccess.Write(0x3086, 0x0227);
            registerAccess.Write(0x3086, 0x0101);
            registerAccess.Write(0x3086, 0x0837);
            registerAccess.Write(0x3086, 0x2700);
            registerAccess.Write(0x3086, 0x0138);
            registerAccess.Write(0x3086, 0x2701);
            registerAccess.Write(0x3086, 0x013A);
            registerAccess.Write(0x3086, 0x2700);
            registerAccess.Write(0x3086, 0x0125);
            registerAccess.Write(0x3086, 0x0020);
            registerAccess.Write(0x3086, 0x3C25);
            registerAccess.Write(0x3086, 0x0040);
            registerAccess.Write(0x3086, 0x3427);
            registerAccess.Write(0x3086, 0x003F);
            registerAccess.Write(0x3086, 0x2500);
            registerAccess.Write(0x3086, 0x2037);
            registerAccess.Write(0x3086, 0x2540);
            registerAccess.Write(0x3086, 0x4036);
            registerAccess.Write(0x3086, 0x2500);
            registerAccess.Write(0x3086, 0x4031);
            registerAccess.Write(0x3086, 0x2540);
            registerAccess.Write(0x3086, 0x403D);
            registerAccess.Write(0x3086, 0x6425);
            registerAccess.Write(0x3086, 0x2020);
            registerAccess.Write(0x3086, 0x3D64);
            registerAccess.Write(0x3086, 0x2510);
            registerAccess.Write(0x3086, 0x1037);
            registerAccess.Write(0x3086, 0x2520);
            registerAccess.Write(0x3086, 0x2010);
            registerAccess.Write(0x3086, 0x2510);
            registerAccess.Write(0x3086, 0x100F);
            registerAccess.Write(0x3086, 0x2708);
            registerAccess.Write(0x3086, 0x0802);
            registerAccess.Write(0x3086, 0x2580);
            registerAccess.Write(0x3086, 0x8026);
            registerAccess.Write(0x3086, 0x8829);
            registerAccess.Write(0x3086, 0x2D28);
            registerAccess.Write(0x3086, 0x0D17);
            registerAccess.Write(0x3086, 0x0328);
            registerAccess.Write(0x3086, 0x0517);
            registerAccess.Write(0x3086, 0x0526);
            registerAccess.Write(0x3086, 0x8025);
            registerAccess.Write(0x3086, 0x4040);
            registerAccess.Write(0x3086, 0x26A0);
            registerAccess.Write(0x3086, 0x26A7);
            registerAccess.Write(0x3086, 0x2807);
            registerAccess.Write(0x3086, 0x1716);
            registerAccess.Write(0x3086, 0x2722);
            registerAccess.Write(0x3086, 0x2216);
            registerAccess.Write(0x3086, 0x1627);
            registerAccess.Write(0x3086, 0x2626);
            registerAccess.Write(0x3086, 0x2500);
            registerAccess.Write(0x3086, 0x4017);
            registerAccess.Write(0x3086, 0x4426);
            registerAccess.Write(0x3086, 0xA526);
            registerAccess.Write(0x3086, 0xA417);
            registerAccess.Write(0x3086, 0x0628);
            registerAccess.Write(0x3086, 0x0527);
            registerAccess.Write(0x3086, 0x0026);
            registerAccess.Write(0x3086, 0x2620);
            registerAccess.Write(0x3086, 0x2520);
            registerAccess.Write(0x3086, 0x2025);
            registerAccess.Write(0x3086, 0x0404);
            registerAccess.Write(0x3086, 0x1127);
            registerAccess.Write(0x3086, 0x1010);
            registerAccess.Write(0x3086, 0x0217);
            registerAccess.Write(0x3086, 0x3017);
            registerAccess.Write(0x3086, 0xCE25);
            registerAccess.Write(0x3086, 0x0004);
            registerAccess.Write(0x3086, 0x2500);
            registerAccess.Write(0x3086, 0x2021);
            registerAccess.Write(0x3086, 0x1712);
            registerAccess.Write(0x3086, 0x1B17);
            registerAccess.Write(0x3086, 0x0327);
            registerAccess.Write(0x3086, 0x2222);
            registerAccess.Write(0x3086, 0x1704);
            registerAccess.Write(0x3086, 0x2726);
            registerAccess.Write(0x3086, 0x2617);
            registerAccess.Write(0x3086, 0x0427);
            registerAccess.Write(0x3086, 0x2226);
            registerAccess.Write(0x3086, 0x1746);
            registerAccess.Write(0x3086, 0x2660);
            registerAccess.Write(0x3086, 0x17A4);
            registerAccess.Write(0x3086, 0x2500);
            registerAccess.Write(0x3086, 0x8027);
            registerAccess.Write(0x3086, 0x0026);
            registerAccess.Write(0x3086, 0x2618);
            registerAccess.Write(0x3086, 0x2800);
            registerAccess.Write(0x3086, 0x2E2A);
            registerAccess.Write(0x3086, 0x2808);
            registerAccess.Write(0x3086, 0x1E02);
            registerAccess.Write(0x3086, 0x1460);
            registerAccess.Write(0x3086, 0x600A);
            registerAccess.Write(0x3086, 0x1460);
            registerAccess.Write(0x3086, 0x600B);
            registerAccess.Write(0x3086, 0x1460);
            registerAccess.Write(0x3086, 0x600C);
            registerAccess.Write(0x3086, 0x1460);
            registerAccess.Write(0x3086, 0x600D);
            registerAccess.Write(0x3086, 0x1460);
            registerAccess.Write(0x3086, 0x6002);
            registerAccess.Write(0x3086, 0x173C);
            registerAccess.Write(0x3086, 0x1400);
            registerAccess.Write(0x3086, 0x600A);
            registerAccess.Write(0x3086, 0x1400);
            registerAccess.Write(0x3086, 0x600B);
            registerAccess.Write(0x3086, 0x1400);
            registerAccess.Write(0x3086, 0x600C);
            registerAccess.Write(0x3086, 0x1400);
            registerAccess.Write(0x3086, 0x600D);
            registerAccess.Write(0x3086, 0x1400);
            registerAccess.Write(0x3086, 0x6008);
            registerAccess.Write(0x3086, 0x1125);
            registerAccess.Write(0x3086, 0x0018);
            registerAccess.Write(0x3086, 0x2700);
            registerAccess.Write(0x3086, 0x182F);
            registerAccess.Write(0x3086, 0x6F30);
            registerAccess.Write(0x3086, 0x6641);
            registerAccess.Write(0x3086, 0x2708);
            registerAccess.Write(0x3086, 0x0808);
            registerAccess.Write(0x3086, 0x0F3E);
            registerAccess.Write(0x3086, 0x2500);
            registerAccess.Write(0x3086, 0x0827);
            registerAccess.Write(0x3086, 0x0008);
            registerAccess.Write(0x3086, 0x3066);
            registerAccess.Write(0x3086, 0x3225);
            registerAccess.Write(0x3086, 0x0008);
            registerAccess.Write(0x3086, 0x2700);
            registerAccess.Write(0x3086, 0x0830);
            registerAccess.Write(0x3086, 0x6631);
            registerAccess.Write(0x3086, 0x3D64);
            registerAccess.Write(0x3086, 0x2508);
            registerAccess.Write(0x3086, 0x083D);
            registerAccess.Write(0x3086, 0xFF3D);
            registerAccess.Write(0x3086, 0x2A27);
            registerAccess.Write(0x3086, 0x083F);
            // After the 0x083F word that both lists share, this list continues with five more
            // words, where the other list ends with 0x2C00.
            registerAccess.Write(0x3086, 0x17FF);
            registerAccess.Write(0x3086, 0x1764);
            registerAccess.Write(0x3086, 0x0E25);
            registerAccess.Write(0x3086, 0x0060);
            registerAccess.Write(0x3086, 0x2C2C);
        }


        /// <summary>
        /// Writes nine fixed values, starting with 0x301E. LoadCharImprovmentsAS2 writes the same
        /// addresses in the same order and differs only at 0x3EE2, which gets 0xA474 here and
        /// 0xA46B there.
        /// </summary>
        public static void LoadCharImprovmentsES(AptinaRegisterAccess registerAccess)
        {
            registerAccess.Write(0x301E,0x00A8);

            registerAccess.Write(0x3044,0x0400);
            registerAccess.Write(0x30EA,0x8C00);
            registerAccess.Write(0x3ED6,0x00FF);
            registerAccess.Write(0x3ED8,0xF2FF);
            registerAccess.Write(0x3EE2,0xA474);
            registerAccess.Write(0x3EDC,0x8E7A);
            registerAccess.Write(0x3EDE,0xE077);
            registerAccess.Write(0x3EE6,0x8303);
        }

        /// <summary>
        /// Identical to the routine above except that 0x3EE2 gets 0xA46B. The last routine in this
        /// class writes exactly this list in the same order.
        /// </summary>
        public static void LoadCharImprovmentsAS2(AptinaRegisterAccess registerAccess)
        {
            registerAccess.Write(0x301E,0x00A8);

            registerAccess.Write(0x3044,0x0400);
            registerAccess.Write(0x30EA,0x8C00);
            registerAccess.Write(0x3ED6,0x00FF);
            registerAccess.Write(0x3ED8,0xF2FF);
            registerAccess.Write(0x3EE2,0xA46B);
            registerAccess.Write(0x3EDC,0x8E7A);
            registerAccess.Write(0x3EDE,0xE077);
            registerAccess.Write(0x3EE6,0x8303);
        }

        /// <summary>
        /// Makes only five writes, in their own order. 0x3EE6 gets 0x4303 instead of 0x8303 and
        /// 0x3EDE gets 0xE075 instead of 0xE077, while 0x3044, 0x3ED8 and 0x3EE2 (0xA474) match
        /// LoadCharImprovmentsES. 0x301E, 0x30EA, 0x3ED6 and 0x3EDC are not written, so they keep
        /// whatever value they held.
        /// </summary>
        public static void LoadCharImprovmentsAS1(AptinaRegisterAccess registerAccess)
        {
            registerAccess.Write(0x3EE6,0x4303);
            registerAccess.Write(0x3044,0x0400);
            registerAccess.Write(0x3ED8,0xF2FF);
            registerAccess.Write(0x3EDE,0xE075);
            registerAccess.Write(0x3EE2,0xA474);
        }

        /// <summary>
        /// Sends the same nine address/value pairs in the same order as LoadCharImprovmentsAS2, so
        /// calling either has the same effect.
        /// </summary>
        public static void LoadCharImprovmentsDavid28Jun(AptinaRegisterAccess registerAccess)
        {
            registerAccess.Write(0x301E, 0x00A8);

            registerAccess.Write(0x3044, 0x0400);

            registerAccess.Write(0x30EA, 0x8C00);

            registerAccess.Write(0x3ED6, 0x00FF);

            registerAccess.Write(0x3ED8, 0xF2FF);

            registerAccess.Write(0x3EE2, 0xA46B);

            registerAccess.Write(0x3EDC, 0x8E7A);

            registerAccess.Write(0x3EDE, 0xE077);

            registerAccess.Write(0x3EE6, 0x8303);
        }
    }
}
