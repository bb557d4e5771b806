using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using Xunit;

namespace Tools.Tests
{
    public class PerfCounterRebuilderTests
    {
        private static readonly string BinFolder = AppDomain.CurrentDomain.BaseDirectory;

        private static string StubsFolder(string name)
        {
            var dir = new DirectoryInfo(BinFolder);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs", name);
        }

        [Fact]
        public void StopsTheRunningServicesRunsTheScriptAndRestartsThem()
        {
            var services = Path.Combine(Path.GetTempPath(), "perf-services-" + Guid.NewGuid().ToString("N"));
            var toolsLog = Path.Combine(services, "windows-tools.log");
            Directory.CreateDirectory(services);
            Environment.SetEnvironmentVariable("LANTEDOR_SERVICES", services);
            File.WriteAllText(Path.Combine(services, "SharpHal.service"), "sleep 900");
            File.WriteAllText(Path.Combine(services, "LantedorPlateReader.service"), "sleep 900");
            var script = Path.Combine(BinFolder, "SharpPerfcounterCreation.ps1");
            var hal = new ServiceController("SharpHal");
            hal.Start();
            var halPid = File.ReadAllText(Path.Combine(services, "SharpHal.pid"));
            try
            {
                var start = new ProcessStartInfo("mono", "SharpPerfCounterRebuilder.exe") { WorkingDirectory = BinFolder, UseShellExecute = false };
                start.EnvironmentVariables["LANTEDOR_SERVICES"] = services;
                start.EnvironmentVariables["WINDOWS_TOOLS_LOG"] = toolsLog;
                start.EnvironmentVariables["PATH"] = StubsFolder("WindowsTools") + ":" + Environment.GetEnvironmentVariable("PATH");
                using (var tool = Process.Start(start))
                {
                    Assert.True(tool.WaitForExit(180000));
                }

                // The shipped script, run once: it succeeded, so neither the counter database rebuild nor a second run followed.
                Assert.Equal(new[] { "powershell -File " + script }, File.ReadAllLines(toolsLog));
                Assert.Equal(ServiceControllerStatus.Running, hal.Status);
                Assert.NotEqual(halPid, File.ReadAllText(Path.Combine(services, "SharpHal.pid")));
                Assert.Equal(ServiceControllerStatus.Stopped, new ServiceController("LantedorPlateReader").Status);
            }
            finally
            {
                hal.Stop();
            }
        }
    }
}
