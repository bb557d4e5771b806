using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Lantedor.Updater.Shared.Communication;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Messaging.Provider;
using Lantedor.Updater.Shared.Messaging.Serialization;
using Lantedor.Updater.Shared.Messaging.Service;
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

        [Fact]
        public void UpdateNotification_WithAManifestWithoutFiles_KeepsTheScopesManifestAndHost()
        {
            var manifest = new Manifest(ManifestMetadata.BuildEmptyManifestMetadata(ApplicationType.PlateReaderServer, "1.0.0", UpdateType.Hotfix), new List<UpdateFile>());
            var host = new FixedSharpHost { Name = "Sharp1", Id = Guid.NewGuid() };
            host.AddApplication(new PlateReaderApplication { Version = "1.0.0" });

            var received = Assert.IsType<UpdateNotificationMessage>(RoundTrip(new UpdateNotificationMessage(new[] { new UpdateScope(manifest, host) })));

            var scope = Assert.Single(received.Scopes);
            Assert.Equal("1.0.0", Assert.Single(scope.Manifests).Metadata.ApplicationVersion);
            Assert.Equal(host.Id, Assert.IsType<FixedSharpHost>(Assert.Single(scope.Hosts)).Id);
        }

        [Fact]
        public void HostNotification_OfAMobileSharpWithoutCameraOrientations_KeepsItsPairingPort()
        {
            var host = new MobileSharpHost { Name = "Mobile1", PairingPort = 5123 };
            host.AddApplication(new PlateReaderApplication { Version = "1.0.0" });

            var received = Assert.IsType<HostNotificationMessage>(RoundTrip(new HostNotificationMessage(host)));

            Assert.Equal(5123, received.MobileSharpHost.PairingPort);
        }

        [Fact]
        public void HostNotification_OfAMobileSharpWithItsHotfixInstalled_ReportsThatHotfixInstalled()
        {
            var hotfix = new ManifestMetadata { ApplicationType = ApplicationType.PlateReaderServer, ApplicationVersion = "1.0.0", PackageName = "1.0.1", UpdateType = UpdateType.Hotfix };
            var host = new MobileSharpHost { Name = "Mobile1" };
            host.AddApplication(new PlateReaderApplication { Version = "1.0.0", LatestPackageInstalled = hotfix });

            var received = Assert.IsType<HostNotificationMessage>(RoundTrip(new HostNotificationMessage(host)));

            Assert.Equal(Status.Installed, received.MobileSharpHost.GetStatus(hotfix));
        }

        /// <summary>Serializes a message as an endpoint sends it and reads it back as the other side does.</summary>
        private static IUpdaterMessage RoundTrip(IUpdaterMessage message)
        {
            var bytes = new MessageSerializer<IUpdaterMessage>(message).Bytes;
            var next = 0;
            return MessageSerializer<IUpdaterMessage>.Deserialize(bytes, ref next).Single();
        }
    }
}
