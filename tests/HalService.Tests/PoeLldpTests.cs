using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Lantedor.Sharp.Hal;
using Xunit;

namespace HalService.Tests
{
    public class PoeLldpTests
    {
        // tests/HalService.Tests/bin/<Configuration>/net48
        private static readonly DirectoryInfo s_testDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        private static readonly string s_repo = s_testDir.Parent.Parent.Parent.Parent.Parent.FullName;

        // The unit's I210 NIC is one end of a veth pair (made with iproute2, which needs root); the PoE+ switch
        // stand-in serves the other end.
        private const string SwitchPort = "halpse0";

        [Fact]
        public void TheServiceStartupGetsPoePlusFromTheSwitchOverLldp()
        {
            Process.Start("ip", "link delete I210").WaitForExit();   // left by a run that was killed
            Ip("link add I210 type veth peer name " + SwitchPort);
            var manager = new PoeManager();
            Process poeSwitch = null;
            try
            {
                Ip("link set " + SwitchPort + " up");
                Ip("link set I210 up");
                var stopwatch = Stopwatch.StartNew();
                while (File.ReadAllText("/sys/class/net/I210/operstate").Trim() != "up" && stopwatch.ElapsedMilliseconds < 5000)
                {
                    System.Threading.Thread.Sleep(100);
                }

                var switchExe = Path.Combine(s_repo, "stubs", "PoeSwitch", "bin", s_testDir.Parent.Name, "net48", "PoeSwitch.exe");
                poeSwitch = Process.Start(new ProcessStartInfo("mono", switchExe + " " + SwitchPort) { UseShellExecute = false, RedirectStandardOutput = true });
                var switchLines = new BlockingCollection<string>();
                poeSwitch.OutputDataReceived += (s, e) => { if (e.Data != null) switchLines.Add(e.Data); };
                poeSwitch.BeginOutputReadLine();
                Assert.True(switchLines.TryTake(out _, 30000), "the switch stand-in did not start");

                // As the service starts: the PMU reports the PoE+ class, so the startup information starts the LLDP
                // agent on I210 and waits for the switch's answer.
                new MonitorHelper(manager).GetStartupInfo(out _, out List<NodeClass> statusNodes);

                Assert.True(switchLines.TryTake(out string allocation, 30000), "no LLDP request reached the switch");
                Assert.EndsWith("requested 25.5 W, allocated 25.5 W", allocation);
                var classification = (NodeStatus)statusNodes.Single(n => n.Name == "Hal_Poe_PoeClassSupported");
                Assert.Equal(Status.Valid, classification.Status);
                Assert.True(classification.BValue);
                // Enough power: the "Power supply is not POE+!" alarm stays at its normal status.
                Assert.False(((NodeStatus)statusNodes.Single(n => n.Name == "Hal_Hal_PoeLowPower")).BValue);
            }
            finally
            {
                manager.Dispose();
                if (poeSwitch != null)
                {
                    poeSwitch.Kill();
                    poeSwitch.WaitForExit();
                }
                Process.Start("ip", "link delete I210").WaitForExit();
            }
        }

        [Fact]
        public void AnAgentStartedWithoutItsNetworkCardLeavesTheServiceRunning()
        {
            Assert.False(Directory.Exists("/sys/class/net/I210"), "this case needs a machine without I210");
            var agent = new PoeLldpAgent();
            agent.Start((supported, allocatedPower) => { });
            // The agent's thread looks for I210 at once and finds none; the process (here the test run) lives on.
            System.Threading.Thread.Sleep(2000);
            agent.Stop();
        }

        private static void Ip(string arguments)
        {
            using (var ip = Process.Start(new ProcessStartInfo("ip", arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                var error = ip.StandardError.ReadToEnd();
                ip.WaitForExit();
                Assert.True(ip.ExitCode == 0, "ip " + arguments + " (needs root): " + error);
            }
        }
    }
}
