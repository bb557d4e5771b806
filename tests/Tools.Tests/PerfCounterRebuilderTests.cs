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
            File.WriteAllText(script, "# made-up counter script");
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

                Assert.Contains("powershell", File.ReadAllText(toolsLog));
                Assert.Equal(ServiceControllerStatus.Running, hal.Status);
                Assert.NotEqual(halPid, File.ReadAllText(Path.Combine(services, "SharpHal.pid")));
                Assert.Equal(ServiceControllerStatus.Stopped, new ServiceController("LantedorPlateReader").Status);
            }
            finally
            {
                hal.Stop();
                File.Delete(script);
            }
        }
    }
}
