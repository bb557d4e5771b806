using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// Runs Lantedor.UpdaterService.exe -run with the application that greets it (stand-in): a fixed
    /// Sharp's plate reader with an update provider (stand-in) that offers a hotfix of it; a Patroller
    /// with its mobile Sharp's updater and an update provider (stand-ins); a mobile Sharp's plate
    /// reader with its Patroller's updater (stand-in); a fixed Sharp whose provider offers a release
    /// of the updater service itself, run by the package's deployer.
    /// </summary>
    public class UpdaterServiceTests : IDisposable
    {
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
        private readonly StringBuilder m_providerOutput = new StringBuilder();
        private readonly System.Collections.Generic.List<Process> m_processes = new System.Collections.Generic.List<Process>();
        private readonly int m_port = 19000 + new Random().Next(1000);

        public void Dispose()
        {
            foreach (var process in m_processes)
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
            var data = Path.Combine(m_root, "data");
            var app = Path.Combine(m_root, "app");
            var package = Path.Combine(m_root, "package");
            var services = Path.Combine(m_root, "services");
            foreach (var folder in new[] { app, package, services })
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(Path.Combine(app, "Sharp.PlateReader.dll"), "old");
            File.WriteAllText(Path.Combine(app, "Other.dll"), "kept");
            File.WriteAllText(Path.Combine(package, "Sharp.PlateReader.dll"), "new");

            var providerPort = m_port;
            var hostApplication = "\"" + Path.Combine(bin, "HostApplication.exe") + "\" \"" + app + "\" 1.0.0 LantedorPlateReader " + providerPort;
            File.WriteAllText(Path.Combine(services, "LantedorPlateReader.service"), "mono " + hostApplication);

            Start(Path.Combine(bin, "UpdateProvider.exe") + "\" " + providerPort + " \"" + package + "\" PlateReaderServer 1.0.0 1.0.1 Hotfix", bin, services, m_providerOutput, quoteFirst: true);
            StartUpdater(string.Empty);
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
            Assert.True(WaitFor(() => Output().Contains(" Installed None"), 30), "no final Installed status; provider said: " + Output());
        }

        [Fact]
        public void FixedSharpHotfix_WhoseOnlyFileCannotBeReplaced_IsReportedAndItsEmptyRollbackRunsCleanly()
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var services = StartUpdater(string.Empty);
            var app = Path.Combine(m_root, "app");
            var package = Path.Combine(m_root, "package");
            // A folder holds the file's name in the application folder, so the file cannot be moved in.
            Directory.CreateDirectory(Path.Combine(app, "Sharp.PlateReader.dll"));
            Directory.CreateDirectory(package);
            File.WriteAllText(Path.Combine(package, "Sharp.PlateReader.dll"), "new");

            var hostApplication = "\"" + Path.Combine(bin, "HostApplication.exe") + "\" \"" + app + "\" 1.0.0 LantedorPlateReader " + m_port;
            File.WriteAllText(Path.Combine(services, "LantedorPlateReader.service"), "mono " + hostApplication);
            Start(Path.Combine(bin, "UpdateProvider.exe") + "\" " + m_port + " \"" + package + "\" PlateReaderServer 1.0.0 1.0.1 Hotfix", bin, services, m_providerOutput, quoteFirst: true);
            var plateReader = Start(hostApplication.Substring(1), app, services, null, quoteFirst: true);
            File.WriteAllText(Path.Combine(services, "LantedorPlateReader.pid"), plateReader.Id.ToString());
            new Thread(() => plateReader.WaitForExit()) { IsBackground = true }.Start();

            var data = Path.Combine(m_root, "data");
            Assert.True(WaitFor(() => Output().Contains(" Error UnableToMoveSourceFile"), 90), "no Error status; provider said: " + Output() + ReadLog(data));
            // Nothing was installed, so the rollback has no entry to undo and logs an empty transcript.
            Assert.True(WaitFor(() => ReadLog(data).Contains("Hotfix 1.0.1 uninstallation:"), 10), ReadLog(data));
            Assert.DoesNotContain("Unable to perform rollback", ReadLog(data));
        }

        [Fact]
        public void FixedSharpHotfix_WhoseCacheCopyCannotBeMovedIn_LeavesTheApplicationsFileInPlace()
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var app = Path.Combine(m_root, "app");
            var package = Path.Combine(m_root, "package");
            Directory.CreateDirectory(app);
            Directory.CreateDirectory(package);
            File.WriteAllText(Path.Combine(app, "Sharp.PlateReader.dll"), "old");
            File.WriteAllText(Path.Combine(package, "Sharp.PlateReader.dll"), "new");
            // The copy is already downloaded, and it cannot be moved out of the cache (as a locked file).
            var cached = Path.Combine(m_root, "data", "Cache", "Plate Reader", "1.0.0", "Sharp.PlateReader.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(cached));
            File.WriteAllText(cached, "new");
            Process.Start("chattr", "+i \"" + cached + "\"").WaitForExit();
            try
            {
                var services = StartUpdater(string.Empty);
                var hostApplication = "\"" + Path.Combine(bin, "HostApplication.exe") + "\" \"" + app + "\" 1.0.0 LantedorPlateReader " + m_port;
                File.WriteAllText(Path.Combine(services, "LantedorPlateReader.service"), "mono " + hostApplication);
                Start(Path.Combine(bin, "UpdateProvider.exe") + "\" " + m_port + " \"" + package + "\" PlateReaderServer 1.0.0 1.0.1 Hotfix", bin, services, m_providerOutput, quoteFirst: true);
                var plateReader = Start(hostApplication.Substring(1), app, services, null, quoteFirst: true);
                File.WriteAllText(Path.Combine(services, "LantedorPlateReader.pid"), plateReader.Id.ToString());
                new Thread(() => plateReader.WaitForExit()) { IsBackground = true }.Start();

                var data = Path.Combine(m_root, "data");
                Assert.True(WaitFor(() => Output().Contains(" Error UnableToMoveSourceFile"), 90), "no Error status; provider said: " + Output() + ReadLog(data));
                // The file moved to the backup is back in the application, not left in the backup.
                var file = Path.Combine(app, "Sharp.PlateReader.dll");
                Assert.True(File.Exists(file) && File.ReadAllText(file) == "old", ReadLog(data));
            }
            finally
            {
                Process.Start("chattr", "-i \"" + cached + "\"").WaitForExit();
            }
        }

        [Fact]
        public void FixedSharpReleaseOfTheUpdater_IsDeployedAndTheRestartedUpdaterReportsItsResult()
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var package = Path.Combine(m_root, "package");
            Directory.CreateDirectory(package);
            foreach (var file in new[] { "Lantedor.Deployer.exe", "ServiceManager.dll", "Lantedor.UpdaterService.exe", "Lantedor.Updater.Handlers.dll", "Lantedor.Updater.Shared.dll" })
            {
                File.Copy(Path.Combine(bin, file), Path.Combine(package, file));
            }
            // The new updater: the same assemblies with a byte more (downloaded only when they differ).
            foreach (var file in new[] { "Lantedor.UpdaterService.exe", "Lantedor.Updater.Handlers.dll", "Lantedor.Updater.Shared.dll" })
            {
                using (var stream = File.Open(Path.Combine(package, file), FileMode.Append))
                {
                    stream.WriteByte(0);
                }
            }
            File.WriteAllText(Path.Combine(package, "Updater Service.version"), "2.0.0");
            var updater = Path.Combine(m_root, "updater");
            Directory.CreateDirectory(updater);
            File.WriteAllText(Path.Combine(updater, "Updater Service.version"), "1.0.0");
            var services = StartUpdater(string.Empty);
            var config = File.ReadAllText(Path.Combine(updater, "Lantedor.UpdaterService.exe.config"));
            File.WriteAllText(Path.Combine(package, "Lantedor.UpdaterService.exe.config"), config.Replace("<appSettings>", "<appSettings><add key=\"SanityTimeout\" value=\"30\" />"));
            File.WriteAllText(Path.Combine(services, "LantedorUpdater.service"), "mono \"" + Path.Combine(updater, "Lantedor.UpdaterService.exe") + "\" -run");
            Start(Path.Combine(bin, "UpdateProvider.exe") + "\" " + m_port + " \"" + package + "\" UpdaterService 1.0.0 2.0.0 Release", bin, services, m_providerOutput, quoteFirst: true);
            Start(Path.Combine(bin, "HostApplication.exe") + "\" \"" + Path.Combine(m_root, "app") + "\" 1.0.0 LantedorPlateReader " + m_port, bin, services, null, quoteFirst: true);

            // The deployer replaces the updater and restarts it; the restarted updater, greeted again, reports the result.
            var data = Path.Combine(m_root, "data");
            Assert.True(WaitFor(() => Output().Contains(" Installed None"), 120), "no Installed status; provider said: " + Output() + ReadLog(data));
            Assert.Equal("2.0.0", File.ReadAllText(Path.Combine(updater, "Updater Service.version")));
            Assert.Equal(new FileInfo(Path.Combine(package, "Lantedor.UpdaterService.exe")).Length, new FileInfo(Path.Combine(updater, "Lantedor.UpdaterService.exe")).Length);
            Assert.Empty(Directory.GetFiles(Path.Combine(data, "Status")));
        }

        [Fact]
        public void PatrollerHost_PairsWithItsMobileSharpAndCarriesOutThePatrollersRollback()
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var callback = "<add key=\"UpdaterServiceCallbackUseNamedPipe\" value=\"false\" /><add key=\"UpdaterServiceCallbackPort\" value=\"" + (m_port + 1) + "\" />";
            var services = StartUpdater(callback + "<add key=\"PatrollerPort\" value=\"" + (m_port + 2) + "\" />");
            var patroller = Path.Combine(m_root, "patroller");
            Directory.CreateDirectory(patroller);
            foreach (var file in new[] { "HostApplication.exe", "Lantedor.Updater.Shared.dll", "Newtonsoft.Json.dll" })
            {
                File.Copy(Path.Combine(bin, file), Path.Combine(patroller, file));
            }
            File.WriteAllText(Path.Combine(patroller, "HostApplication.exe.config"), "<?xml version=\"1.0\"?><configuration><appSettings>" + callback + "</appSettings></configuration>");
            var package = Path.Combine(m_root, "package");
            Directory.CreateDirectory(package);
            File.WriteAllText(Path.Combine(package, "Patroller.dll"), "new");
            var sharp = new StringBuilder();
            var application = new StringBuilder();
            Start(Path.Combine(bin, "PairingPeer.exe") + "\" mobilesharp " + (m_port + 3) + " Cam1", bin, services, sharp, quoteFirst: true);
            Start(Path.Combine(bin, "UpdateProvider.exe") + "\" " + m_port + " \"" + package + "\" Patroller 1.0.0 1.0.1 Hotfix permission", bin, services, null, quoteFirst: true);
            var patrollerApplication = Start(Path.Combine(patroller, "HostApplication.exe") + "\" \"" + m_root + "\" 1.0.0 LantedorPatroller " + m_port + " patroller:" + (m_port + 3) + ":rollback", patroller, services, application, quoteFirst: true);
            File.WriteAllText(Path.Combine(services, "LantedorPatroller.pid"), patrollerApplication.Id.ToString());

            // Paired (net.tcp discovery, identification), told to the Patroller, whose rollback order goes to the Sharp and whose result comes back.
            Assert.True(WaitFor(() => Read(application).Contains("RESULT FrontLeft=RollbackNotPossible"), 60), "patroller said: " + Read(application) + "; mobile Sharp said: " + Read(sharp) + ReadLog(Path.Combine(m_root, "data")));
            Assert.Contains("HOSTS FrontLeft", Read(application));
            Assert.Contains("RECEIVED RollbackRequest", Read(sharp));
            // The provider's hotfix of the Patroller waits for its user's permission: it is announced, not installed.
            Assert.True(WaitFor(() => Read(application).Contains("AVAILABLE Hotfix Patroller"), 60), "patroller said: " + Read(application));
        }

        [Fact]
        public void MobileSharpHost_IsPairedByItsPatrollerAndInstallsItsHotfix()
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var services = StartUpdater("<add key=\"PairingPort\" value=\"" + (m_port + 3) + "\" />");
            var app = Path.Combine(m_root, "app");
            var package = Path.Combine(m_root, "package");
            Directory.CreateDirectory(package);
            File.WriteAllText(Path.Combine(app, "Sharp.PlateReader.dll"), "old");
            File.WriteAllText(Path.Combine(app, "Other.dll"), "kept");
            File.WriteAllText(Path.Combine(package, "Sharp.PlateReader.dll"), "new");
            File.WriteAllText(Path.Combine(package, "Other.dll"), "kept");
            var hostApplication = "\"" + Path.Combine(bin, "HostApplication.exe") + "\" \"" + app + "\" 1.0.0 LantedorPlateReader " + m_port + " mobilesharp";
            File.WriteAllText(Path.Combine(services, "LantedorPlateReader.service"), "mono " + hostApplication);
            var plateReader = Start(hostApplication.Substring(1), app, services, null, quoteFirst: true);
            File.WriteAllText(Path.Combine(services, "LantedorPlateReader.pid"), plateReader.Id.ToString());
            new Thread(() => plateReader.WaitForExit()) { IsBackground = true }.Start();
            var patroller = new StringBuilder();
            Start(Path.Combine(bin, "PairingPeer.exe") + "\" patroller " + (m_port + 2) + " " + (m_port + 3) + " \"" + package + "\" PlateReaderServer 1.0.0 1.0.1 Hotfix", bin, services, patroller, quoteFirst: true);

            // Paired (net.tcp discovery, identification), then the Patroller's inventory, synchronization (file requests) and update.
            Assert.True(WaitFor(() => Read(patroller).Contains("UPDATE "), 90), "patroller said: " + Read(patroller) + ReadLog(Path.Combine(m_root, "data")));
            Assert.Contains("INVENTORY True None 1", Read(patroller));
            Assert.Contains("FILE Sharp.PlateReader.dll from 0", Read(patroller));
            Assert.Contains("UPDATE True None", Read(patroller));
            Assert.Equal("new", File.ReadAllText(Path.Combine(app, "Sharp.PlateReader.dll")));
        }

        [Fact]
        public void MobileSharpSynchronization_WhoseFileDoesNotFitInTheCache_IsAnsweredAsFailed()
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var cache = Path.Combine(m_root, "data", "Cache");
            Directory.CreateDirectory(cache);
            // A full disk: the cache holds 16 KB, the file is 64 KB.
            Process.Start("mount", "-t tmpfs -o size=16k tmpfs \"" + cache + "\"").WaitForExit();
            try
            {
                var services = StartUpdater("<add key=\"PairingPort\" value=\"" + (m_port + 3) + "\" />");
                var app = Path.Combine(m_root, "app");
                var package = Path.Combine(m_root, "package");
                Directory.CreateDirectory(package);
                File.WriteAllText(Path.Combine(app, "Sharp.PlateReader.dll"), "old");
                File.WriteAllText(Path.Combine(package, "Sharp.PlateReader.dll"), new string('n', 64 * 1024));
                var hostApplication = "\"" + Path.Combine(bin, "HostApplication.exe") + "\" \"" + app + "\" 1.0.0 LantedorPlateReader " + m_port + " mobilesharp";
                Start(hostApplication.Substring(1), app, services, null, quoteFirst: true);
                var patroller = new StringBuilder();
                Start(Path.Combine(bin, "PairingPeer.exe") + "\" patroller " + (m_port + 2) + " " + (m_port + 3) + " \"" + package + "\" PlateReaderServer 1.0.0 1.0.1 Hotfix", bin, services, patroller, quoteFirst: true);

                // The synchronization is answered with the download's failure, and the Patroller asks for no update.
                Assert.True(WaitFor(() => Read(patroller).Contains("SYNC "), 90), "patroller said: " + Read(patroller) + ReadLog(Path.Combine(m_root, "data")));
                Assert.Contains("SYNC False FileTransferFailure", Read(patroller));
            }
            finally
            {
                Process.Start("umount", "-l \"" + cache + "\"").WaitForExit();
            }
        }

        [Fact]
        public void UpgradeFoundBusyAtStart_WhoseContextFileIsGone_EndsWhenTheDeployerFinishes()
        {
            var data = Path.Combine(m_root, "data");
            var status = Path.Combine(data, "Status");
            Directory.CreateDirectory(status);
            var statusFile = Path.Combine(status, "Unit.status");
            File.WriteAllText(statusFile, "BUSY");
            using (var monitor = new Lantedor.Updater.Handlers.Deployer.UpgradeStatusMonitor(new DataFolder(data)))
            {
                Assert.True(monitor.LookForExistingUpgrade());

                // The deployer ends; no context file tells which host and manifest it was for.
                File.WriteAllText(statusFile, "OK");

                // Otherwise the updater stays upgrading and refuses every later upgrade.
                Assert.True(WaitFor(() => !monitor.IsUpgrading, 20), "still upgrading");
                Assert.False(File.Exists(statusFile));
            }
        }

        /// <summary>The updater's data folder, as the upgrade status monitor finds its Status folder in it.</summary>
        private sealed class DataFolder : Lantedor.Updater.Handlers.Services.ICacheLocator
        {
            public DataFolder(string dataPath) { DataPath = dataPath; }
            public string DataPath { get; private set; }
            public string UpdaterServiceFolder { get { return DataPath; } }
            public string PatrollerFolder { get { return DataPath; } }
            public string SharpFirmwareFolder { get { return DataPath; } }
            public string SharpFolder { get { return DataPath; } }
            public string SharpOSFolder { get { return DataPath; } }
            public string GetPath(Lantedor.Updater.Shared.Communication.DataContracts.Application application) { return DataPath; }
            public string GetPath(Lantedor.Updater.Shared.Enumerations.ApplicationType applicationType, string version) { return DataPath; }
        }

        /// <summary>Starts the updater service (-run) in its own folder with these appSettings; returns the service manager's folder.</summary>
        private string StartUpdater(string settings)
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var updater = Path.Combine(m_root, "updater");
            var data = Path.Combine(m_root, "data");
            var services = Path.Combine(m_root, "services");
            foreach (var folder in new[] { updater, data, Path.Combine(m_root, "app"), services })
            {
                Directory.CreateDirectory(folder);
            }
            foreach (var file in new[] { "Lantedor.UpdaterService.exe", "Lantedor.Updater.Handlers.dll", "Lantedor.Updater.Shared.dll", "ServiceManager.dll", "Newtonsoft.Json.dll" })
            {
                File.Copy(Path.Combine(bin, file), Path.Combine(updater, file));
            }
            File.WriteAllText(Path.Combine(updater, "Lantedor.UpdaterService.exe.config"),
                "<?xml version=\"1.0\"?><configuration><appSettings><add key=\"DataFolder\" value=\"" + data + "\" />" +
                "<add key=\"GreetingsTimeout\" value=\"30\" /><add key=\"ExitApplicationTimeout\" value=\"10\" /><add key=\"updaterSwitch\" value=\"All\" />" + settings + "</appSettings></configuration>");
            var process = Start("Lantedor.UpdaterService.exe\" -run", updater, services, null, quoteFirst: true);
            File.WriteAllText(Path.Combine(services, "LantedorUpdater.pid"), process.Id.ToString());
            // The applications greet it once: wait until it listens (127.0.0.1:8666).
            Assert.True(WaitFor(() => IsListening(8666), 30), "the updater does not listen" + ReadLog(data));
            return services;
        }

        private static string Read(StringBuilder output)
        {
            lock (output) { return output.ToString(); }
        }

        private static string ReadLog(string data)
        {
            var log = Path.Combine(data, "Logs", "UpdaterService.log");
            return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
        }

        private string Output()
        {
            return Read(m_providerOutput);
        }

        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            for (var i = 0; i < seconds * 4; i++)
            {
                try
                {
                    if (condition())
                    {
                        return true;
                    }
                }
                catch (IOException)
                {
                    // A file the condition reads may be between two moves.
                }
                Thread.Sleep(250);
            }
            return false;
        }

        private static bool IsListening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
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
            m_processes.Add(process);
            if (output != null)
            {
                process.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
                process.BeginOutputReadLine();
            }
            return process;
        }
    }
}
