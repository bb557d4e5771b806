using System;
using System.Net;
using System.Threading;
using Lantedor.Updater.Shared.Communication;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Net;
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// The plate reader's UpdaterServiceClient greets the updater service's server transceiver
    /// on 127.0.0.1:8666 with its application, as the plate reader and the updater service join them.
    /// </summary>
    public class GreetingsTests
    {
        [Fact]
        public void UpdaterServiceClient_GreetsTheServerWithItsApplication()
        {
            GreetingsMessage greetings = null;
            using (var received = new ManualResetEvent(false))
            using (var server = new ServerTransceiver<IUpdaterMessage>(IPAddress.Loopback, UpdaterServiceClient.UpdaterServicePort))
            {
                server.MessageReceived += (sender, e) => { greetings = e.Message as GreetingsMessage; received.Set(); };
                server.Connect();
                var application = new PlateReaderSecurityCenterApplication
                {
                    CommandLine = "LantedorPlateReader",
                    InstallationPath = "/opt/PlateReader",
                    Version = "12.1.0",
                    RunAsService = true,
                    SecurityCenterEndPoint = new IPEndPoint(IPAddress.Loopback, 5500)
                };

                using (var client = new UpdaterServiceClient(application))
                {
                    client.Start();
                    Assert.True(received.WaitOne(10000), "no greetings received");
                }
            }

            var main = Assert.IsType<PlateReaderSecurityCenterApplication>(greetings.MainApplication);
            Assert.Equal("LantedorPlateReader", main.CommandLine);
            Assert.Equal("12.1.0", main.Version);
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 5500), main.SecurityCenterEndPoint);
            Assert.Empty(greetings.AdditionalApplications);
        }
    }
}
