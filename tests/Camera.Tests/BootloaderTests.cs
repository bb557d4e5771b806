using System.Linq;
using CmuInterfaceControl;
using StBoot;
using Xunit;

namespace Camera.Tests
{
    // StBoot's STM32 bootloader over DriverHelper's SerialPortStream on the CMU driver, the MCU put in boot mode through CmuInterfaceControl,
    // as the firmware updater drives it; the MCU is the CMU/PMU stand-in (stubs/DeviceDrivers).
    public class BootloaderTests
    {
        [Fact]
        public void FirmwareIsErasedWrittenAndReadBackThroughTheBootloader()
        {
            var firmware = new FirmwareController();
            Assert.True(firmware.EnterBootMode(McuTarget.Cmu));
            var bootloader = new StBootloader(firmware.GetBootloaderSerialPortStream());
            bootloader.Initialize();
            Assert.Equal(0x0411, bootloader.ProductId);
            Assert.Equal("3.1", bootloader.BootloaderVersion);

            uint address = StBootloader.Stm32CmuAppStartAddress + 0x10000;   // sector 4
            byte[] image = Enumerable.Range(0, StBootloader.MaxReadWriteSize).Select(i => (byte)(i * 3 + 1)).ToArray();
            bootloader.ErasePage(4);
            bootloader.WriteMemory(address, image, 0, image.Length);
            var readBack = new byte[image.Length];
            bootloader.ReadMemory(address, readBack, 0, readBack.Length);
            Assert.Equal(image, readBack);

            bootloader.Go(StBootloader.Stm32CmuAppStartAddress);
            firmware.ExitBootMode(McuTarget.Cmu);
            Assert.Equal(new System.Version(1, 7, 2470, 0), firmware.GetVersion(McuTarget.Cmu));
        }

        [Fact]
        public void TheFlashStreamReadsUpToItsLengthAndThenReturnsZero()
        {
            var firmware = new FirmwareController();
            Assert.True(firmware.EnterBootMode(McuTarget.Cmu));
            var bootloader = new StBootloader(firmware.GetBootloaderSerialPortStream());
            using (var flash = new StFlashStream(bootloader, StBootloader.Stm32CmuAppStartAddress))
            {
                flash.Open();
                flash.SetLength(300);
                var buffer = new byte[512];
                Assert.Equal(300, flash.Read(buffer, 0, buffer.Length));
                Assert.Equal(0, flash.Read(buffer, 0, buffer.Length));
                flash.Go(StBootloader.Stm32CmuAppStartAddress);
            }
            firmware.ExitBootMode(McuTarget.Cmu);
        }
    }
}
