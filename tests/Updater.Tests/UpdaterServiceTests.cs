using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// Runs Lantedor.UpdaterService.exe -run with a fixed Sharp's plate reader (stand-in) that
    /// greets it and an update provider (stand-in) that offers a hotfix of that plate reader.
    /// </summary>
    public class UpdaterServiceTests : IDisposable
    {
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
        private readonly StringBuilder m_providerOutput = new StringBuilder();
        private Process m_updater;
        private Process m_provider;

        public void Dispose()
        {
            foreach (var process in new[] { m_updater, m_provider })
            {
                try { if (process != null) { process.Kill(); process.WaitForExit(5000); } } catch (Exception) { }
            }
            foreach (var pidFile in Directory.GetFiles(m_root, "*.pid", SearchOption.AllDirectories))
            {
                try { Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim())).Kill(); } catch (Exception) { }
            }
            try { Directory.Delete(m_root, true); } catch (Exception) { }
        }

        [Fact]
        public void FixedSharpHotfix_IsDownloadedVerifiedAndAppliedWithBackupAndRestart()
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var updater = Path.Combine(m_root, "updater");
            var data = Path.Combine(m_root, "data");
            var app = Path.Combine(m_root, "app");
            var package = Path.Combine(m_root, "package");
            var services = Path.Combine(m_root, "services");
            foreach (var folder in new[] { updater, data, app, package, services })
            {
                Directory.CreateDirectory(folder);
            }
            foreach (var file in new[] { "Lantedor.UpdaterService.exe", "Lantedor.Updater.Handlers.dll", "Lantedor.Updater.Shared.dll", "ServiceManager.dll", "Newtonsoft.Json.dll" })
            {
                File.Copy(Path.Combine(bin, file), Path.Combine(updater, file));
            }
            File.WriteAllText(Path.Combine(updater, "Lantedor.UpdaterService.exe.config"),
                "<?xml version=\"1.0\"?><configuration><appSettings><add key=\"DataFolder\" value=\"" + data + "\" />" +
                "<add key=\"GreetingsTimeout\" value=\"30\" /><add key=\"ExitApplicationTimeout\" value=\"10\" /><add key=\"updaterSwitch\" value=\"All\" /></appSettings></configuration>");
            File.WriteAllText(Path.Combine(app, "Sharp.PlateReader.dll"), "old");
            File.WriteAllText(Path.Combine(app, "Other.dll"), "kept");
            File.WriteAllText(Path.Combine(package, "Sharp.PlateReader.dll"), "new");

            var providerPort = 19000 + new Random().Next(1000);
            var hostApplication = "\"" + Path.Combine(bin, "HostApplication.exe") + "\" \"" + app + "\" 1.0.0 LantedorPlateReader " + providerPort;
            File.WriteAllText(Path.Combine(services, "LantedorPlateReader.service"), "mono " + hostApplication);

            m_provider = Start(Path.Combine(bin, "UpdateProvider.exe") + "\" " + providerPort + " \"" + package + "\" PlateReaderServer 1.0.0 1.0.1 Hotfix", bin, services, m_providerOutput, quoteFirst: true);
            m_updater = Start("Lantedor.UpdaterService.exe\" -run", updater, services, null, quoteFirst: true);
            Thread.Sleep(2000);
            var plateReader = Start(hostApplication.Substring(1), app, services, null, quoteFirst: true);
            File.WriteAllText(Path.Combine(services, "LantedorPlateReader.pid"), plateReader.Id.ToString());
            // Reaps the plate reader as soon as the updater stops it, as its service manager would.
            new Thread(() => plateReader.WaitForExit()) { IsBackground = true }.Start();

            var transcript = Path.Combine(data, "Transcripts", "Plate Reader.transcript");
            var installed = WaitFor(() => File.ReadAllText(Path.Combine(app, "Sharp.PlateReader.dll")) == "new" && File.Exists(transcript), 60);
            Assert.True(installed, "hotfix not installed; provider said: " + Output() + ReadLog(data));
            Assert.Contains("FILE Sharp.PlateReader.dll from 0", Output());
            Assert.Equal("old", File.ReadAllText(Path.Combine(data, "Backup", "Plate Reader", "Sharp.PlateReader.dll")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(app, "Other.dll")));
            Assert.True(plateReader.WaitForExit(1000), "the plate reader was not stopped");
            Assert.NotEqual(plateReader.Id.ToString(), File.ReadAllText(Path.Combine(services, "LantedorPlateReader.pid")).Trim());
        }

        private static string ReadLog(string data)
        {
            var log = Path.Combine(data, "Logs", "UpdaterService.log");
            return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
        }

        private string Output()
        {
            lock (m_providerOutput) { return m_providerOutput.ToString(); }
        }

        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            for (var i = 0; i < seconds * 4; i++)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(250);
            }
            return false;
        }

        private Process Start(string arguments, string workingDirectory, string services, StringBuilder output, bool quoteFirst)
        {
            var psi = new ProcessStartInfo("mono", (quoteFirst ? "\"" : string.Empty) + arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = output != null
            };
            psi.EnvironmentVariables["LANTEDOR_SERVICES"] = services;
            var process = Process.Start(psi);
            if (output != null)
            {
                process.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
                process.BeginOutputReadLine();
            }
            return process;
        }
    }
}
