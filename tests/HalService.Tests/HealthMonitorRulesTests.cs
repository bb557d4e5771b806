using System.Collections.Generic;
using System.Linq;
using CmuInterfaceControl;
using Lantedor.Sharp.Hal;
using Xunit;

namespace HalService.Tests
{
    public class HealthMonitorRulesTests
    {
        [Fact]
        public void OfTheActionsDueTheHighestPriorityRunsAndTheLedFailIsRaisedOnceActive()
        {
            var engine = new CheckEngineHelper();
            // 107 C is over the CPU shutdown (106, 2 fails), alarm (103, 2 fails) and warning (95, 1 fail) limits.
            var nodes = new List<NodeClass> { new NodeValue(Interface.System, Source.Cpu, Info.DieTemp, 107, Status.Valid) };

            engine.CheckEngine(nodes, out var failing, out var action, out var overtemp, out _, out _, out _, out var nonCritical, out var systemOk);
            Assert.Equal(3, failing.Count);
            Assert.Equal(FailAction.NoAction, action);
            Assert.False(overtemp);
            Assert.True(nonCritical);
            Assert.False(systemOk);

            engine.CheckEngine(nodes, out failing, out action, out overtemp, out _, out _, out _, out _, out _);
            Assert.Equal(FailAction.Shutdown10Min, action);
            Assert.True(overtemp);
        }

        [Fact]
        public void TheMonitorSeesAnFpgaFaultButNoCmuFaultInLitIlluminators()
        {
            var illuminators = new IlluminatorController();
            var fpga = new Quanevik.DriverAdapter();
            illuminators.SetState(IlluminatorType.Lpr, IlluminatorState.On);
            illuminators.SetState(IlluminatorType.Context, IlluminatorState.On);
            fpga.WriteAddress(0xD0000, 0x0E);   // FPGA status bits (PLL/DDR3 ok active high): DDR3 calibration not complete
            try
            {
                Assert.NotEqual(0, (int)illuminators.GetStatusFlags());
                var monitor = new MonitorHelper(new PoeManager());
                System.Threading.Thread.Sleep(200);   // the monitor reads the devices at most every 100 ms
                monitor.GetAllInfo(out List<NodeClass> values, out List<NodeClass> statuses);
                Assert.Equal(0.0, ((NodeValue)values.Single(n => n.Name == "Cmui_Cmu_SystemFaults")).DblValue);
                Assert.True(((NodeStatus)statuses.Single(n => n.Name == "FpgaMon_Fpga_Ddr3CalibNotComplete")).BValue);
                Assert.False(((NodeStatus)statuses.Single(n => n.Name == "FpgaMon_Fpga_Ddr3PllNotLocked")).BValue);
            }
            finally
            {
                fpga.WriteAddress(0xD0000, 0x0F);
                illuminators.SetState(IlluminatorType.Lpr, IlluminatorState.Off);
                illuminators.SetState(IlluminatorType.Context, IlluminatorState.Off);
            }
        }
    }
}
