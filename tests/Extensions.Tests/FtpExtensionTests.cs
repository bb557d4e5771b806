using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.Ftp;
using Lantedor.LicensePlateManagement.Sharp.Common;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Moq;
using QualaZo.Common.Objects.PlateReader.Interface;
using Xunit;

namespace Extensions.Tests
{
    // The FTP extension as the plate reader opens it: each best plate the manager raises is uploaded (its data as
    // <name>_lpr.xml from the template, its images as JPEG) to the configured FTP server, here Debian's pyftpdlib
    // on loopback writing to a temporary folder.
    public class FtpExtensionTests : IDisposable
    {
        private readonly string m_folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FtpExtensionTests", Guid.NewGuid().ToString("N"))).FullName;
        private readonly Process m_server;
        private readonly int m_port = FreePort();

        public FtpExtensionTests()
        {
            m_server = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {m_port} -w -d {m_folder}")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            });
            m_server.ErrorDataReceived += (s, e) => { };
            m_server.BeginErrorReadLine();
            m_server.BeginOutputReadLine();
            WaitForPort(m_port);
        }

        public void Dispose()
        {
            try { m_server.Kill(); } catch (InvalidOperationException) { }
            m_server.Dispose();
            try { Directory.Delete(m_folder, true); } catch (IOException) { }
        }

        [Fact]
        public void BestPlateIsUploadedToTheServer()
        {
            var plateReader = new Mock<IPlateReader>();
            plateReader.SetupGet(p => p.CamerasFromName).Returns(new Dictionary<string, CameraInfo>());
            var manager = new Mock<IPlateReaderManager>();
            manager.SetupGet(m => m.PlateReader).Returns(plateReader.Object);
            var store = new Mock<IStoreForwardManager>();
            store.Setup(s => s.ReadXStoredPlates(It.IsAny<int>())).Returns(new List<IStorageLicensePlate>());
            var extension = new PlateReaderFtpExtension(store.Object, new Mock<IHashing>().Object, manager.Object);
            extension.Open($"<Settings><Server>127.0.0.1:{m_port}</Server><Username>anonymous</Username><UploadLprImages>true</UploadLprImages>" +
                           "<UploadContextImages>true</UploadContextImages><UseStoreAndForward>false</UseStoreAndForward></Settings>", false);
            try
            {
                var plate = new LicensePlate("Lpr1", "Ctx1")
                {
                    LprRead = "XYZ789",
                    TimeStamp = DateTime.Now,
                    LprSubImage = Grey(8, 4),
                    ContextImage = Grey(16, 8)
                };
                manager.Raise(m => m.AsyncBestPlateChanged += null, (ILicensePlate)plate);

                var deadline = DateTime.UtcNow.AddSeconds(20);
                string[] files;
                while ((files = Directory.GetFiles(m_folder)).Count(f => f.EndsWith("_lpr.xml")) == 0 && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(200);
                }

                var data = files.Single(f => f.EndsWith("_lpr.xml"));
                Thread.Sleep(500);
                Assert.Contains("<Plate>XYZ789</Plate>", File.ReadAllText(data));
                Assert.Contains(files, f => f.EndsWith("_lpr.jpg"));
                Assert.Contains(files, f => f.EndsWith("_ctx.jpg"));
            }
            finally
            {
                extension.Close();
            }
        }

        private static RawImage Grey(int width, int height)
        {
            return new RawImage(width, height, ImageColorFormat.GreyScale, new byte[width * height], false, new ImageStamp(DateTime.Now));
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static void WaitForPort(int port)
        {
            for (var i = 0; i < 50; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
