using System.Collections.Generic;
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
    }
}
