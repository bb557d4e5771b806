using System;
using CmuInterfaceControl;
using Xunit;

namespace Camera.Tests
{
    // CmuInterfaceControl's board protocol against the CMU/PMU stand-in (stubs/DeviceDrivers) reached through DriverHelper's dllmap.
    public class BoardControlTests
    {
        [Fact]
        public void IlluminatorIsSetAndBoardVersionsAreRead()
        {
            var illuminators = new IlluminatorController();
            illuminators.SetState(IlluminatorType.Lpr, IlluminatorState.On);
            illuminators.SetState(IlluminatorType.Context, IlluminatorState.Off);

            Assert.Equal(IlluminatorState.On, illuminators.GetState(IlluminatorType.Lpr));
            Assert.Equal(IlluminatorState.Off, illuminators.GetState(IlluminatorType.Context));
            Assert.Equal(IlluminatorStatusFlags.LprRunning, illuminators.GetStatusFlags());

            var firmware = new FirmwareController();
            Assert.Equal(new Version(1, 7, 2470, 0), firmware.GetVersion(McuTarget.Cmu));
            Assert.Equal(new Version(1, 7, 42, 0), firmware.GetVersion(McuTarget.Pmu));
            Assert.Equal(new Version(1, 1), firmware.GetCpuPcbVersion());
        }

        [Fact]
        public void NackedRequestThrows()
        {
            var illuminators = new IlluminatorController();
            var error = Assert.Throws<Exception>(() => illuminators.SetState((IlluminatorType)7, IlluminatorState.On));
            Assert.Equal("Nack received", error.Message);
            Assert.Throws<Exception>(() => illuminators.GetState((IlluminatorType)7));
        }
    }
}
