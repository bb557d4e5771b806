using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Lantedor.LicensePlateManagement.PlateReader.Certificate;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.UploadToCloud;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Moq;
using QualaZo.Common.Objects.PlateReader.Interface;
using Xunit;

namespace Extensions.Tests
{
    // The upload to cloud extension as the plate reader opens it (settings XML, its own transport and device client):
    // it announces itself, sends its system information, then each best read as a zip, all through the device
    // client, here the stand-in that writes to DeviceClient/<hub>/<device id> beside the tests.
    public class UploadToCloudExtensionTests : IDisposable
    {
        private readonly string m_hub = "hub-" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            try { Directory.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceClient", m_hub), true); } catch (IOException) { }
        }

        [Fact]
        public void BestReadIsUploadedThroughTheDeviceClient()
        {
            var deviceId = new DeviceIdProvider().GetDeviceId();
            Assert.NotNull(deviceId);
            // The plate reader makes the upload certificate of the device at its start (PlateReaderService).
            var certificates = new CertificateManager();
            var certificate = certificates.GetCertificateBySubjectName(deviceId) ?? certificates.GenerateCloudUpdateCertificate(deviceId);
            var plateReader = new Mock<IPlateReader>();
            plateReader.SetupGet(p => p.SoftwareVersion).Returns("9.9.9");
            plateReader.SetupGet(p => p.CamerasFromName).Returns(new Dictionary<string, CameraInfo>());
            var manager = new Mock<IPlateReaderManager>();
            manager.SetupGet(m => m.PlateReader).Returns(plateReader.Object);

            var extension = new PlateReaderUploadToCloudExtension(manager.Object, certificates);
            extension.Open($"<Settings><HostNameOverride>{m_hub}</HostNameOverride><Mode>BestReads</Mode></Settings>", false);
            Assert.True(extension.TaskWait(TimeSpan.FromSeconds(20)));
            Assert.True(extension.IsConnectedToGateway);

            var plate = new LicensePlate("Lpr1", "Ctx1") { LprRead = "ABC123", TimeStamp = DateTime.Now, LprImage = Grey(8, 4), ContextImage = Grey(16, 8) };
            manager.Raise(m => m.AsyncBestPlateChanged += null, (ILicensePlate)plate);
            Assert.True(extension.TaskWait(TimeSpan.FromSeconds(20)));
            extension.Close();
            certificates.RemoveCertificate(certificate, CertificateType.CloudUpdate);

            var device = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceClient", m_hub, deviceId);
            var events = Directory.GetFiles(Path.Combine(device, "events"), "*.properties").OrderBy(f => f).Select(File.ReadAllText).ToList();
            Assert.Equal(2, events.Count);
            Assert.Contains("MessageType=ConnectMessage", events[0]);
            Assert.Contains("MessageType=DisconnectMessage", events[1]);

            var blobs = Directory.GetFiles(Path.Combine(device, "blobs"));
            Assert.Contains(blobs, b => b.EndsWith("_CONNECTIONINFO.zip"));
            var read = blobs.Single(b => !b.EndsWith("_CONNECTIONINFO.zip"));
            using (var archive = ZipFile.OpenRead(read))
            using (var json = new StreamReader(archive.GetEntry("Read.json").Open()))
            {
                Assert.Contains("\"ABC123\"", json.ReadToEnd());
                Assert.NotNull(archive.GetEntry("Lpr.jpg"));
            }
        }

        private static RawImage Grey(int width, int height)
        {
            return new RawImage(width, height, ImageColorFormat.GreyScale, new byte[width * height], false, new ImageStamp(DateTime.Now));
        }
    }
}
