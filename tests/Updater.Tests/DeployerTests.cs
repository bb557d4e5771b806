using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// Runs Lantedor.Deployer.exe as the updater starts it, on a made-up package, with the
    /// Windows tools and the service manager replaced by the stand-ins of stubs/.
    /// </summary>
    public class DeployerTests : IDisposable
    {
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "deployer-" + Guid.NewGuid().ToString("N"));

        public DeployerTests()
        {
            Directory.CreateDirectory(m_root);
        }

        public void Dispose()
        {
            foreach (var pidFile in Directory.GetFiles(m_root, "*.pid", SearchOption.AllDirectories))
            {
                try { Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim())).Kill(); } catch (Exception) { }
            }
            try { Directory.Delete(m_root, true); } catch (Exception) { }
        }

        [Fact]
        public void UpdaterServiceUpgrade_ReplacesFilesKeepsSettingsRestartsServiceAndReportsEachStep()
        {
            var deployerFolder = CopyDeployer();
            var install = Path.Combine(m_root, "install");
            Directory.CreateDirectory(install);
            var files = new[] { "Lantedor.Updater.Handlers.dll", "Lantedor.Updater.Shared.dll", "Lantedor.UpdaterService.exe", "Updater Service.version" };
            foreach (var file in files)
            {
                File.WriteAllText(Path.Combine(deployerFolder, file), "new " + file);
                File.WriteAllText(Path.Combine(install, file), "old " + file);
            }
            File.WriteAllText(Path.Combine(install, "Lantedor.UpdaterService.exe.config"), Config("45", "1"));
            File.WriteAllText(Path.Combine(deployerFolder, "Lantedor.UpdaterService.exe.config"), Config("30", "2"));
            var services = AddServices("LantedorUpdater");

            var events = RunDeployer(deployerFolder, install, "UpdaterService", services);

            Assert.Equal("OK", File.ReadAllText(Path.Combine(m_root, "status.txt")).Trim());
            foreach (var file in files)
            {
                Assert.Equal("new " + file, File.ReadAllText(Path.Combine(install, file)));
                Assert.Equal("old " + file, File.ReadAllText(Path.Combine(install, file + ".old")));
            }
            var config = File.ReadAllText(Path.Combine(install, "Lantedor.UpdaterService.exe.config"));
            Assert.Contains("key=\"GreetingsTimeout\" value=\"45\"", config);
            Assert.Contains("key=\"Other\" value=\"2\"", config);
            Assert.True(File.Exists(Path.Combine(services, "LantedorUpdater.pid")));
            // Each of the 9 steps is posted twice (start, result) under one event id.
            Assert.Equal(18, events.Count);
            Assert.Contains("\"Text\":\"Starting 'LantedorUpdater' service\"", events[15]);
            Assert.Contains("\"Result\":\"1\"", events[15]);
        }

        [Fact]
        public void SharpOSUpgrade_FailingStepRollsBackInstalledFoldersAndWritesError()
        {
            var deployerFolder = CopyDeployer();
            var install = Path.Combine(m_root, "install");
            var package = Path.Combine(m_root, "SharpOS-1.2.3");
            Directory.CreateDirectory(package);
            foreach (var name in new[] { "SharpPortal", "Logger" })
            {
                Directory.CreateDirectory(Path.Combine(install, name));
                File.WriteAllText(Path.Combine(install, name, "version.txt"), "old");
            }
            // The portal installs; the logger's zip is broken, so its install step fails.
            MakeZip(Path.Combine(package, "SharpPortal.zip"), "version.txt", "new");
            File.WriteAllText(Path.Combine(package, "Logger.zip"), "not a zip");
            var services = AddServices("SharpHal", "LantedorPortal", "LantedorLogger", "LantedorPlateReader", "LantedorCuistot", "LantedorUpdater");

            var events = RunDeployer(deployerFolder, install, "SharpOS", services);

            Assert.Equal("ERROR", File.ReadAllText(Path.Combine(m_root, "status.txt")).Trim());
            Assert.Equal("old", File.ReadAllText(Path.Combine(install, "SharpPortal", "version.txt")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(install, "Logger", "version.txt")));
            Assert.False(Directory.Exists(Path.Combine(install, "SharpPortal.old")));
            Assert.Contains(events, e => e.Contains("\"Text\":\"Installing Logger\"") && e.Contains("\"Result\":\"2\""));
            Assert.Contains(events, e => e.Contains("\"Text\":\"Rolling back files\"") && e.Contains("\"Result\":\"1\""));
            Assert.Contains(events, e => e.Contains("\"Text\":\"Marking upgrade as completed\"") && e.Contains("\"Result\":\"3\""));
        }

        [Fact]
        public void SuccessfulTestUpgrade_RestartsTheProcessToKillWithItsOwnArguments()
        {
            var deployerFolder = CopyDeployer();
            var install = Path.Combine(m_root, "install");
            Directory.CreateDirectory(install);
            var script = "sleep 120; : " + Guid.NewGuid().ToString("N");
            var application = Process.Start(new ProcessStartInfo("sh", "-c \"" + script + "\"") { UseShellExecute = false });

            RunDeployer(deployerFolder, install, "SuccessfulTest", AddServices(), application.Id.ToString());

            Assert.True(application.WaitForExit(1000), "the application was not stopped");
            Assert.Equal("OK", File.ReadAllText(Path.Combine(m_root, "status.txt")).Trim());
            // The restarted application, found by its arguments.
            var restarted = Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(id => id.All(char.IsDigit))
                .Select(id => new { Id = int.Parse(id), Arguments = ReadArguments(id) }).FirstOrDefault(p => p.Arguments.Contains(script));
            Assert.NotNull(restarted);
            Process.GetProcessById(restarted.Id).Kill();
            Assert.Equal(new[] { "-c", script }, restarted.Arguments.Skip(1));
        }

        private static string[] ReadArguments(string processId)
        {
            try { return File.ReadAllText("/proc/" + processId + "/cmdline").TrimEnd('\0').Split('\0'); } catch (Exception) { return new string[0]; }
        }

        private static string Config(string greetingsTimeout, string other)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>" +
                   "<add key=\"GreetingsTimeout\" value=\"" + greetingsTimeout + "\" /><add key=\"Other\" value=\"" + other + "\" />" +
                   "</appSettings></configuration>";
        }

        private static void MakeZip(string path, string entryName, string text)
        {
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry(entryName).Open()))
            {
                writer.Write(text);
            }
        }

        private string CopyDeployer()
        {
            var folder = Path.Combine(m_root, "deployer");
            Directory.CreateDirectory(folder);
            foreach (var file in new[] { "Lantedor.Deployer.exe", "ServiceManager.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
            }
            return folder;
        }

        private string AddServices(params string[] names)
        {
            var folder = Path.Combine(m_root, "services");
            Directory.CreateDirectory(folder);
            foreach (var name in names)
            {
                File.WriteAllText(Path.Combine(folder, name + ".service"), "sleep 300");
            }
            return folder;
        }

        internal static string StubsFolder(string name)
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", name)))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs", name);
        }

        /// <summary>Runs the deployer from the package folder and returns the bodies posted to /addevent.</summary>
        private List<string> RunDeployer(string deployerFolder, string install, string type, string services, string processToKill = null)
        {
            var port = 18000 + new Random().Next(1000);
            var events = new List<string>();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/WebUpdate/");
                listener.Start();
                var thread = new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var context = listener.GetContext();
                            using (var reader = new StreamReader(context.Request.InputStream))
                            {
                                var body = reader.ReadToEnd();
                                if (context.Request.Url.AbsolutePath == "/WebUpdate/addevent")
                                {
                                    lock (events) { events.Add(body); }
                                }
                            }
                            context.Response.Close();
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true };
                thread.Start();

                var psi = new ProcessStartInfo("mono", string.Format("\"{0}\" /i:\"{1}\" /s:\"{2}\" /l:deploy.log /t:{3} /w:http://127.0.0.1:{4}/WebUpdate{5}",
                    Path.Combine(deployerFolder, "Lantedor.Deployer.exe"), install, Path.Combine(m_root, "status.txt"), type, port, processToKill == null ? string.Empty : " /k:" + processToKill))
                {
                    UseShellExecute = false,
                    WorkingDirectory = m_root
                };
                psi.EnvironmentVariables["PATH"] = StubsFolder("WindowsTools") + ":" + Environment.GetEnvironmentVariable("PATH");
                psi.EnvironmentVariables["LANTEDOR_SERVICES"] = services;
                psi.EnvironmentVariables["WINDOWS_TOOLS_LOG"] = Path.Combine(m_root, "tools.log");
                using (var process = Process.Start(psi))
                {
                    if (!process.WaitForExit(120000))
                    {
                        process.Kill();
                    }
                }
                listener.Stop();
            }
            lock (events) { return events.ToList(); }
        }
    }
}
