using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.Ftp;
using PlateReaderTesting;
using Xunit;

namespace PlateReaderExtensions.Tests
{
    /// <summary>
    /// One start of the program with the FTP extension chosen in User.config (its GUID and settings), the upload to
    /// cloud enabled beside it, and the updater service running: the FTP server is Debian's pyftpdlib on loopback,
    /// the cloud is the device client stand-in's folder, the updater service is Lantedor.UpdaterService run from a copy.
    /// </summary>
    public sealed class FtpCloudUpdaterRun : PlateReaderProgram
    {
        private readonly List<Process> m_processes = new List<Process>();

        public FtpCloudUpdaterRun()
        {
            Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "PlateReaderExtensions", Guid.NewGuid().ToString("N"))).FullName;
            FtpFolder = Directory.CreateDirectory(Path.Combine(Root, "ftp")).FullName;
            var ftpPort = FreePort();
            FtpServer = $"127.0.0.1:{ftpPort}";
            Run("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {ftpPort} -w -d {FtpFolder}", Root);
            WaitUntil(() => IsListening(ftpPort), 10);

            // The updater service (127.0.0.1:8666) with its data (logs) under Root.
            try
            {
                StartUpdater();
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }

            Hub = "hub-" + Guid.NewGuid().ToString("N");
            Start(18580, 18943, configuration =>
            {
                configuration.CurrentExtension = SharpExtensions.FtpExtension.Guid;
                configuration.Extension[SharpExtensions.FtpExtension.Guid] =
                    $"<Settings><Server>127.0.0.1:{ftpPort}</Server><Username>anonymous</Username><UploadLprImages>true</UploadLprImages>" +
                    "<UploadContextImages>true</UploadContextImages><UseStoreAndForward>false</UseStoreAndForward></Settings>";
                configuration.UploadToCloudEnabled = true;
                configuration.Extension[SharpExtensions.UploadToCloudExtension.Guid] = $"<Settings><HostNameOverride>{Hub}</HostNameOverride><Mode>BestReads</Mode></Settings>";
            });
        }

        private void StartUpdater()
        {
            var updater = Directory.CreateDirectory(Path.Combine(Root, "updater")).FullName;
            foreach (var file in new[] { "Lantedor.UpdaterService.exe", "Lantedor.Updater.Handlers.dll", "Lantedor.Updater.Shared.dll", "ServiceManager.dll", "Newtonsoft.Json.dll" })
            {
                File.Copy(Path.Combine(Bin, file), Path.Combine(updater, file));
            }
            UpdaterData = Path.Combine(Root, "data");
            File.WriteAllText(Path.Combine(updater, "Lantedor.UpdaterService.exe.config"),
                "<?xml version=\"1.0\"?><configuration><appSettings><add key=\"DataFolder\" value=\"" + UpdaterData + "\" /><add key=\"updaterSwitch\" value=\"All\" /></appSettings></configuration>");
            Run("mono", "Lantedor.UpdaterService.exe -run", updater);
            // The program greets it once, at its start.
            if (!WaitUntil(() => IsListening(8666), 60))
            {
                throw new TimeoutException("The updater service does not listen on 8666.");
            }
        }

        public string Root { get; }

        public string FtpFolder { get; }

        public string FtpServer { get; }

        public string UpdaterData { get; private set; }

        public string Hub { get; }

        public override void Dispose()
        {
            try
            {
                base.Dispose();
            }
            finally
            {
                foreach (var process in m_processes)
                {
                    try { process.Kill(); process.WaitForExit(5000); } catch (Exception) { }
                }
                try { Directory.Delete(Root, true); } catch (Exception) { }
                try { Directory.Delete(Path.Combine(Bin, "DeviceClient", Hub), true); } catch (Exception) { }
            }
        }

        private void Run(string program, string arguments, string workingDirectory)
        {
            // Their output is not redirected: Mono reads a redirected output on a pool thread it holds for good, and
            // with few CPUs the program's start-up waited for a pool thread that never came.
            var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = workingDirectory });
            m_processes.Add(process);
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
    }

    public class FtpCloudUpdaterTests : IClassFixture<FtpCloudUpdaterRun>
    {
        private readonly FtpCloudUpdaterRun m_run;

        public FtpCloudUpdaterTests(FtpCloudUpdaterRun run)
        {
            m_run = run;
        }

        /// <summary>Each read of the program goes to the FTP server, its data (XML) and its LPR and context images.</summary>
        [Fact]
        public void TheProgramsReadsAreUploadedToTheFtpServer()
        {
            // The data (XML) goes last, after the images.
            Func<string, bool> isRead = f => File.ReadAllText(f).Contains("<Plate>ABC123</Plate>") || File.ReadAllText(f).Contains("<Plate>XYZ789</Plate>");
            Assert.True(PlateReaderProgram.WaitUntil(() => Directory.GetFiles(m_run.FtpFolder, "*_lpr.xml").Any(isRead)), "no read uploaded; the program said: " + m_run.Log);
            Assert.NotEmpty(Directory.GetFiles(m_run.FtpFolder, "*_ctx.jpg"));
            Assert.NotEmpty(Directory.GetFiles(m_run.FtpFolder, "*_lpr.jpg"));
        }

        /// <summary>The FTP upload's template: a date tag and a time tag on one line each get their own format.</summary>
        [Fact]
        public void ADateAndATimeOnOneLineOfTheTemplateAreBothReplaced()
        {
            var settings = new FtpExtensionSettings { Server = m_run.FtpServer, Username = "anonymous", Template = "<When>#DATE_LOCAL#{yyyy-MM-dd} #TIME_LOCAL#{HH:mm:ss}</When>" };
            Assert.True(PlateReaderFtpExtension.SimulateUpload(settings));
            var uploaded = Directory.GetFiles(m_run.FtpFolder, "*_lpr.xml").Select(File.ReadAllText).Single(t => t.StartsWith("<When>"));
            Assert.Matches(@"^<When>\d{4}-\d\d-\d\d \d\d:\d\d:\d\d</When>$", uploaded);
        }

        /// <summary>The upload to cloud extension sends each read as a zip (Read.json and images) through its transport to the device client.</summary>
        [Fact]
        public void TheProgramsReadsAreSentThroughTheDeviceClient()
        {
            var hub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceClient", m_run.Hub);
            string read = null;
            Assert.True(PlateReaderProgram.WaitUntil(() => (read = ReadJson(hub)) != null), "no read sent; the program said: " + m_run.Log);
            Assert.True(read.Contains("\"ABC123\"") || read.Contains("\"XYZ789\""), read);
        }

        /// <summary>Read.json of the first read the device client holds, once it is whole.</summary>
        private static string ReadJson(string hub)
        {
            var blob = Directory.Exists(hub) ? Directory.GetFiles(hub, "*.zip", SearchOption.AllDirectories).FirstOrDefault(b => !b.EndsWith("_CONNECTIONINFO.zip")) : null;
            try
            {
                using (var archive = blob == null ? null : ZipFile.OpenRead(blob))
                using (var json = archive == null ? null : new StreamReader(archive.GetEntry("Read.json").Open()))
                {
                    return json?.ReadToEnd();
                }
            }
            catch (Exception e) when (e is InvalidDataException || e is IOException)
            {
                // Not yet whole.
                return null;
            }
        }

        /// <summary>With no extension of its own for it, the program greets the updater service with its application.</summary>
        [Fact]
        public void TheProgramGreetsTheUpdaterService()
        {
            var log = Path.Combine(m_run.UpdaterData, "Logs", "UpdaterService.log");
            Assert.True(PlateReaderProgram.WaitUntil(() => File.Exists(log) && ReadShared(log).Contains("Plate Reader Server has been connected (Fixed Sharp)")), "no greetings; the updater said: " + (File.Exists(log) ? ReadShared(log) : "nothing"));
        }

        private static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
