using Lantedor.Sharp.Hal;
using Sharp.Hal.Emulator;
using Xunit;

namespace Hal.Tests
{
    public class EmulatorTests
    {
        [Fact]
        public void OnAWorkstationTheEmulatorServesTheHalOperations()
        {
            // Under Mono the drive checks must answer rather than throw.
            var workstation = HardwareAbstractionHelper.IsRunningOnWorkstation();
            Assert.NotNull(HardwareAbstractionHelper.GetFirstFixedDrive());
            if (!workstation)
                return;

            IHalClient used = null;
            HalHelper.TryHalOperation(hal => { used = hal; hal.SetRelay(1, true); }, "SetRelay", "Hal.Tests");
            bool relay = false;
            HalHelper.TryHalOperation(hal => relay = hal.GetRelay(1), "GetRelay", "Hal.Tests");

            Assert.IsType<SharpEvoEmulatedHalClient>(used);
            Assert.True(relay);
            Assert.Equal("Workstation", HardwareAbstractionFactory.Current.Kind);
        }
    }
}
