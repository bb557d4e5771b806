using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.Http;
using Lantedor.LicensePlateManagement.Sharp.Common;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Moq;
using Newtonsoft.Json.Linq;
using QualaZo.Common.Objects.PlateReader.Interface;
using Xunit;

namespace Extensions.Tests
{
    // The HTTP extension as the plate reader opens it (its XML settings from User.config): each best plate the
    // manager raises is posted to the configured server, here a listener on loopback.
    public class HttpExtensionTests
    {
        [Fact]
        public void BestPlateIsPostedToTheServer()
        {
            var port = FreePort();
            var prefix = $"http://127.0.0.1:{port}/reads/";
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                var received = listener.GetContextAsync();

                var plateReader = new Mock<IPlateReader>();
                var manager = new Mock<IPlateReaderManager>();
                manager.SetupGet(m => m.PlateReader).Returns(plateReader.Object);
                var extension = new PlateReaderHttpExtension(new Mock<IStoreForwardManager>().Object, new Mock<IHashing>().Object, manager.Object);
                extension.Open($"<Settings><Format>JSON</Format><Server>{prefix}</Server><UploadLprImages>true</UploadLprImages>" +
                               "<UploadContextImages>false</UploadContextImages><UseStoreAndForward>false</UseStoreAndForward></Settings>", false);
                try
                {
                    var plate = new LicensePlate("Lpr1", "Ctx1")
                    {
                        LprRead = "ABC123",
                        TimeStamp = DateTime.Now,
                        LprSubImage = Grey(8, 4),
                        ContextImage = Grey(16, 8)
                    };
                    manager.Raise(m => m.AsyncBestPlateChanged += null, (ILicensePlate)plate);

                    Assert.True(received.Wait(TimeSpan.FromSeconds(20)), "no read was posted");
                    var context = received.Result;
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        body = reader.ReadToEnd();
                    }

                    context.Response.StatusCode = 200;
                    context.Response.Close();

                    Assert.Equal("POST", context.Request.HttpMethod);
                    var posted = JObject.Parse(body);
                    Assert.Equal("ABC123", (string)posted["PlateRead"]);
                    Assert.Equal("Lpr1", (string)posted["LprCameraName"]);
                    Assert.NotNull((string)posted["PlateImage"]);
                    Assert.Equal(JTokenType.Null, posted["ContextImage"].Type);
                }
                finally
                {
                    extension.Close();
                }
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
    }
}
