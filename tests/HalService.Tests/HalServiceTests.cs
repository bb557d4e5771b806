using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using CmuInterfaceControl;
using Lantedor.Sharp.Hal;
using Lantedor.Sharp.Hal.Io;
using Xunit;

namespace HalService.Tests
{
    public class HalServiceTests
    {
        // tests/HalService.Tests/bin/<Configuration>/net48
        private static readonly DirectoryInfo s_testDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        private static readonly string s_repo = s_testDir.Parent.Parent.Parent.Parent.Parent.FullName;

        static HalServiceTests()
        {
            // The service's health monitor may ask for a shutdown: the stand-in records it.
            var tools = Path.Combine(s_repo, "stubs", "HalTools");
            Environment.SetEnvironmentVariable("PATH", tools + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        [Fact]
        public void TheClientGetsTheRunningServiceReplyForEachCommandFamily()
        {
            var serverDir = Path.Combine(s_repo, "Sharp.Hal.Server", "bin", s_testDir.Parent.Name, "net48");
            var lockFile = Path.Combine(Path.GetTempPath(), "SharpHal-test.lock");
            File.Delete(lockFile);
            var start = new ProcessStartInfo("mono-service", $"--no-daemon -l:{lockFile} -d:{serverDir} -m:SharpHal Sharp.Hal.Server.exe")
            {
                UseShellExecute = false,
                WorkingDirectory = serverDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var service = Process.Start(start))
            {
                service.OutputDataReceived += (s, e) => { };
                service.ErrorDataReceived += (s, e) => { };
                service.BeginOutputReadLine();
                service.BeginErrorReadLine();
                try
                {
                    using (var client = new Client())
                    {
                        client.Connect(30000);
                        client.SetEnableHealthMonitor(false);
                        Assert.False(client.GetEnableHealthMonitor());

                        Assert.False(string.IsNullOrEmpty(client.GetHalServiceVersion()));
                        client.SetEnableWatchdog(true);
                        Assert.True(client.GetEnableWatchdog());

                        client.SetStatusLedCovertMode(0, true);
                        Assert.True(client.GetStatusLedCovertMode(0));
                        Assert.Equal(CommandManager.LedDisplay.RunningPlateRecognitionCovert, client.GetLedStatus());
                        client.SetStatusLedFocusMode(true);
                        Assert.Equal(CommandManager.LedDisplay.Focus, client.GetLedStatus());
                        client.SetStatusLedUpdateMode(true);
                        Assert.True(client.GetStatusLedUpdateMode());
                        Assert.Equal(CommandManager.LedDisplay.FirmwareUpdate, client.GetLedStatus());

                        client.StatusPlatereader = true;
                        Assert.True(client.StatusPlatereader);
                        Assert.Equal(CommandManager.IllumIDType.Wavelength850nmShortRange, client.IllumId);

                        client.HoldReboot("tester", 30);
                        client.CancelHoldReboot("tester");

                        Assert.Equal(new[] { false, false }, client.GetAuxInputStates());
                        client.SetRelay(1, true);
                        Assert.True(client.GetRelay(1));
                        Assert.Equal(new[] { false, true }, client.GetRelays());

                        Assert.Equal("True", client.SetEvoInterfaceInfo(new EvoInterfaceInfoClass
                        {
                            Name = "EvoInterfaceInfo", WmiInfoVersion = "1.0.0", LprPcbVersion = "1.1", CtxPcbVersion = "1.1",
                            LprCmosVersion = "1876.8704", CtxCmosVersion = "1876.8704", CamsPowerOn = true,
                            PcbInfoIsValid = true, LprCmosInfoIsValid = true, CtxCmosInfoIsValid = true
                        }));
                        var versions = client.GetFirmwareVersions(1);
                        Assert.Contains("Cmui_Cmu_FirmVersion|1.7.2470.0", versions);
                        Assert.Contains("Evoi_LprCam_CmosVersion|1876.8704", versions);
                        Assert.Equal("True", client.StartCameraLocate(0, 5));
                        Assert.Contains(client.GetMonitorData(1), x => x.StartsWith("Cmui_Pmu_Supply12v0psVoltage|12"));

                        Assert.Equal(25.0, client.SetFrameRate(25));
                        Assert.Equal(25.0, client.GetFrameRate());
                        Assert.Equal(22.5, client.SetFrameRate(22.5));
                        Assert.Equal(22.5, client.GetFrameRate());
                        Assert.False(client.GetButtonStatus());
                        Assert.Equal(1000.0, client.GetIlluminatorPulseDurationMax());
                        Assert.Equal(1600.0, client.GetIlluminatorConsecutivePulsesSumDurationsMax());
                        client.SetBiosWriteEnable(true);
                        Assert.True(client.GetBiosWriteEnable());
                    }

                    using (var pipe = new NamedPipeClientStream("SharpService"))
                    {
                        pipe.Connect(5000);
                        var writer = new StreamWriter(pipe) { AutoFlush = true };
                        writer.WriteLine("NoSuchCommand(1)");
                        Assert.Equal("Error: invalid command", new StreamReader(pipe).ReadLine());
                    }
                }
                finally
                {
                    Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                    if (!service.WaitForExit(15000))
                    {
                        service.Kill();
                    }
                }
            }
        }

        [Fact]
        public void ThePlateReaderRestartActionRestartsTheService()
        {
            var services = Path.Combine(Path.GetTempPath(), "hal-services-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(services);
            File.WriteAllText(Path.Combine(services, "LantedorPlateReader.service"), "sleep 300");
            var pidFile = Path.Combine(services, "LantedorPlateReader.pid");
            var running = Process.Start("sleep", "300");
            File.WriteAllText(pidFile, running.Id.ToString());
            Environment.SetEnvironmentVariable("LANTEDOR_SERVICES", services);
            int restarted = 0;
            try
            {
                var actions = new ActionsHelper(true, new PoeManager());
                Assert.True(actions.RunAction(FailAction.RestartPlatereader));

                Assert.True(running.WaitForExit(1000));
                restarted = int.Parse(File.ReadAllText(pidFile));
                Assert.NotEqual(running.Id, restarted);
                Assert.False(Process.GetProcessById(restarted).HasExited);
            }
            finally
            {
                Environment.SetEnvironmentVariable("LANTEDOR_SERVICES", null);
                if (!running.HasExited)
                {
                    running.Kill();
                }
                if (restarted != 0)
                {
                    Process.Start("kill", restarted.ToString()).WaitForExit();
                }
                Directory.Delete(services, true);
            }
        }

        [Fact]
        public void ThePlateReaderIsBackTenMinutesAfterTheTenMinuteShutdown()
        {
            var services = Path.Combine(Path.GetTempPath(), "hal-services-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(services);
            File.WriteAllText(Path.Combine(services, "LantedorPlateReader.service"), "sleep 300");
            var pidFile = Path.Combine(services, "LantedorPlateReader.pid");
            var running = Process.Start("sleep", "300");
            File.WriteAllText(pidFile, running.Id.ToString());
            Environment.SetEnvironmentVariable("LANTEDOR_SERVICES", services);
            var actions = new ActionsHelper(true, new PoeManager());
            try
            {
                Assert.True(actions.RunAction(FailAction.ShutdownPlatereader10Min));
                Assert.True(running.WaitForExit(1000));

                actions.TimerEntryPoint(600);
                Assert.True(File.Exists(pidFile));
                Assert.False(Process.GetProcessById(int.Parse(File.ReadAllText(pidFile))).HasExited);
            }
            finally
            {
                actions.TimerEntryPoint(3600);   // ends any longer hold, so no other test finds the plate reader held
                Environment.SetEnvironmentVariable("LANTEDOR_SERVICES", null);
                if (!running.HasExited)
                {
                    running.Kill();
                }
                if (File.Exists(pidFile))
                {
                    Process.Start("kill", File.ReadAllText(pidFile).Trim()).WaitForExit();
                }
                Directory.Delete(services, true);
            }
        }

        [Fact]
        public void SharpEvoRefreshesTheWatchdogAndShowsHealthFailuresOnTheLed()
        {
            var evo = new SharpEvo();
            try
            {
                var keepalive = new PmuKeepaliveController();
                evo.SetEnableWatchdog(true);
                keepalive.SetKeepaliveStatus(new PmuKeepalive { OnOff = 0 });

                Assert.True(evo.StartLocate(2));
                Assert.Equal(CommandManager.LedDisplay.Locate, evo.GetLedDisplayStatus());

                // The watchdog refresh (10 s) and the first health monitor pass (10 s after the start-up).
                var watch = System.Diagnostics.Stopwatch.StartNew();
                while (watch.Elapsed < TimeSpan.FromSeconds(40) && (evo.GetLedDisplayStatus() != CommandManager.LedDisplay.PoePlusVoltageBelowSpecifictation || keepalive.GetKeepaliveStatus().OnOff != 1))
                {
                    Thread.Sleep(200);
                }

                Assert.Equal(1, keepalive.GetKeepaliveStatus().OnOff);
                // The stand-in board is healthy and its PMU reports the PoE+ class, but this machine has no I210, so no
                // switch grants PoE+ over LLDP: the health monitor shows the PoE+ failure on the LED (it comes before the
                // component failure that the driver versions give, which come from WMI, which Mono lacks).
                Assert.Equal(CommandManager.LedDisplay.PoePlusVoltageBelowSpecifictation, evo.GetLedDisplayStatus());
                var led = new LedController();
                Assert.StartsWith("RR", led.GetMessage(led.GetState()));
            }
            finally
            {
                evo.Dispose();
            }
        }
    }
}
