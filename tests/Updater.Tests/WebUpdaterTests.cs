using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// Runs Lantedor.WebUpdater.Server.exe as the portal starts it, with an updater service
    /// package in the cache and the updater installed elsewhere (found through its service key).
    /// </summary>
    public class WebUpdaterTests : IDisposable
    {
        private const string UpdaterServiceKey = @"SYSTEM\CurrentControlSet\Services\LantedorUpdater";
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "webupdater-" + Guid.NewGuid().ToString("N"));
        private readonly int m_port = 19000 + new Random().Next(1000);
        private Process m_process;

        public void Dispose()
        {
            if (m_process != null && !m_process.HasExited)
            {
                m_process.Kill();
            }
            foreach (var pidFile in Directory.GetFiles(m_root, "*.pid", SearchOption.AllDirectories))
            {
                try { Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim())).Kill(); } catch (Exception) { }
            }
            try { Registry.LocalMachine.DeleteSubKeyTree(UpdaterServiceKey); } catch (Exception) { }
            try { Directory.Delete(m_root, true); } catch (Exception) { }
        }

        [Fact]
        public void StartUpdate_RunsThePackageDeployerReportsItsStepsAndExitsOnRequest()
        {
            var install = Path.Combine(m_root, "product", "UpdaterService");
            var data = Path.Combine(m_root, "data");
            var package = Path.Combine(data, "Cache", "Updater Service", "NoVersion");
            var webUpdater = Path.Combine(m_root, "webupdater");
            var services = Path.Combine(m_root, "services");
            foreach (var folder in new[] { install, package, webUpdater, services })
            {
                Directory.CreateDirectory(folder);
            }

            var bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in Directory.GetFiles(bin))
            {
                File.Copy(file, Path.Combine(webUpdater, Path.GetFileName(file)));
            }
            var exeConfig = Path.Combine(webUpdater, "Lantedor.WebUpdater.Server.exe.config");
            File.WriteAllText(exeConfig, File.ReadAllText(Path.Combine(bin, "Lantedor.WebUpdater.Server.exe.config"))
                .Replace("<appSettings>", "<appSettings><add key=\"Port\" value=\"" + m_port + "\" />"));
            foreach (var file in new[] { "Lantedor.Deployer.exe", "ServiceManager.dll" })
            {
                File.Copy(Path.Combine(bin, file), Path.Combine(package, file));
            }
            var config = "<?xml version=\"1.0\"?><configuration><appSettings><add key=\"DataFolder\" value=\"" + data + "\" /></appSettings></configuration>";
            File.WriteAllText(Path.Combine(install, "Lantedor.UpdaterService.exe.config"), config);
            File.WriteAllText(Path.Combine(package, "Lantedor.UpdaterService.exe.config"), config);
            foreach (var file in new[] { "Lantedor.Updater.Handlers.dll", "Lantedor.Updater.Shared.dll", "Lantedor.UpdaterService.exe", "Updater Service.version" })
            {
                File.WriteAllText(Path.Combine(install, file), "old");
                File.WriteAllText(Path.Combine(package, file), "new");
            }
            File.WriteAllText(Path.Combine(package, "UpdaterService.bin"),
                "<UpdateInfo xmlns=\"http://www.lantedor.com/QualaZo/2014/01\" Application=\"UpdaterService\"><Version>2.0.1</Version></UpdateInfo>");
            using (var key = Registry.LocalMachine.CreateSubKey(UpdaterServiceKey))
            {
                key.SetValue("ImagePath", "\"" + Path.Combine(install, "Lantedor.UpdaterService.exe") + "\"");
            }
            File.WriteAllText(Path.Combine(services, "LantedorUpdater.service"), "sleep 300");
            File.WriteAllText(Path.Combine(services, "LantedorPlateReader.service"), "sleep 300");
            var plateReader = Process.Start("sleep", "300");
            File.WriteAllText(Path.Combine(services, "LantedorPlateReader.pid"), plateReader.Id.ToString());

            var psi = new ProcessStartInfo("mono", "Lantedor.WebUpdater.Server.exe http \"http://127.0.0.1/portal\"") { UseShellExecute = false, WorkingDirectory = webUpdater };
            psi.EnvironmentVariables["PATH"] = DeployerTests.StubsFolder("WindowsTools") + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["LANTEDOR_SERVICES"] = services;
            m_process = Process.Start(psi);

            Assert.Equal("0", Poll(() => Get("state"), s => s == "0"));
            Assert.True(plateReader.WaitForExit(10000), "the plate reader service was not stopped");
            Assert.Contains("{\"Application\":\"UpdaterService\",\"Version\":\"2.0.1\"}", Get("availableupdates"));

            Post("start", "\"127.0.0.1\"");
            var events = new StringBuilder();
            Poll(() => { events.Append(Get("lastevents")); return Get("state"); }, s => s == "2");
            events.Append(Get("lastevents"));

            Assert.Equal("new", File.ReadAllText(Path.Combine(install, "Lantedor.UpdaterService.exe")));
            Assert.Contains("\"Text\":\"Replacing file Lantedor.UpdaterService.exe\",", events.ToString());
            Assert.Contains("\"Result\":1,\"CurrentCount\":0,\"MaxCount\":0,\"IsCompleted\":true", events.ToString());
            Assert.False(File.Exists(Path.Combine(data, "Redirector.xml")));

            Post("exit", string.Empty);
            Assert.True(m_process.WaitForExit(15000), "the web updater did not exit");
        }

        private static string Poll(Func<string> read, Func<string, bool> done)
        {
            string value = null;
            for (var i = 0; i < 120; i++)
            {
                try
                {
                    value = read();
                    if (done(value))
                    {
                        return value;
                    }
                }
                catch (WebException)
                {
                }
                Thread.Sleep(500);
            }
            return value;
        }

        private string Get(string route)
        {
            using (var client = new WebClient())
            {
                return client.DownloadString("http://127.0.0.1:" + m_port + "/WebUpdate/" + route);
            }
        }

        private void Post(string route, string json)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.UploadString("http://127.0.0.1:" + m_port + "/WebUpdate/" + route, json);
            }
        }
    }
}
