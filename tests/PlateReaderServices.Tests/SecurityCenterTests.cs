using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using Lantedor.Communication.Bindings;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Contracts.Service;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy;
using Lantedor.Updater.Shared.Communication;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Net;
using SecurityCenterStandIn;
using Xunit;

namespace PlateReaderServices.Tests
{
    /// <summary>
    /// The plate reader with the Security Center extension (auto version): its IPlateReaderWcfService and the
    /// configuration service on the control port 18001, discovery on UDP 15000 (not connecting to a server itself).
    /// </summary>
    public class SecurityCenterPlateReader : RunningPlateReader
    {
        public SecurityCenterPlateReader()
            : base(SharpExtensions.SecurityCenterExtensionAuto.Guid,
                "<Settings><ConnectToServer>false</ConnectToServer><DiscoveryPort>15000</DiscoveryPort><ControlPort>18001</ControlPort></Settings>")
        {
        }
    }

    public class SecurityCenterTests : IClassFixture<SecurityCenterPlateReader>
    {
        private const string UnitUrl = "http://127.0.0.1:18001/PlateReader";

        /// <summary>
        /// A WCF client gets the unit's configuration (SayHello) and sets the extension (LoadExtension):
        /// the loaded auto extension's own name is accepted, another extension is refused with a fault.
        /// </summary>
        [Fact]
        public void TheConfigurationServiceAnswersHelloAndLoadsOnlyTheAutoExtensionsName()
        {
            var factory = new ChannelFactory<IPrConfigurationService>(BindingFactory.GetHttpBinding(), "http://127.0.0.1:18001/Configuration");
            try
            {
                var service = factory.CreateChannel();
                var hello = service.SayHello();
                Assert.True(hello.ExtensionLoaded);
                Assert.Equal("SecurityCenter", hello.ExtensionLoadedInfo.Name);
                Assert.Equal("201309", hello.ExtensionLoadedInfo.Version);
                Assert.False(hello.IgnoresCommands);
                Assert.Contains(hello.SupportedExtensions, e => e.Name == "SecurityCenter" && e.Version == "201309");
                Assert.False(string.IsNullOrEmpty(hello.SerialNumber));

                Assert.True(service.LoadExtension("SecurityCenter", "201309"));
                Assert.Throws<FaultException>(() => service.LoadExtension("Patroller", "201309"));
            }
            finally
            {
                factory.Abort();
            }
        }

        /// <summary>
        /// The stand-in Security Center hosts its LpmService, asks the unit to connect to it and to watch
        /// plate events; the unit connects (LprUnitConnect) and sends the simulated cameras' reads to it. Paired, the
        /// unit greets the updater service as the Sharp's SharpOS application whose provider is that security center.
        /// </summary>
        [Fact]
        public void AVideoManagementSystemThatSubscribesReceivesTheReads()
        {
            var folder = Path.Combine(Path.GetTempPath(), "SecurityCenterReads-" + Guid.NewGuid().ToString("N"));
            var service = new LpmServiceStandIn(folder);
            var reads = new BlockingCollection<LprUnitReadData>();
            service.ReadReceived += reads.Add;
            var greetings = new BlockingCollection<GreetingsMessage>();
            using (var updater = new ServerTransceiver<IUpdaterMessage>(IPAddress.Loopback, UpdaterServiceClient.UpdaterServicePort))
            using (SecurityCenterStandIn.Program.Host(service, 18731))
            {
                updater.MessageReceived += (sender, e) => { if (e.Message is GreetingsMessage message) greetings.Add(message); };
                updater.Connect();
                Assert.True(SecurityCenterStandIn.Program.Subscribe(UnitUrl, 18731, true));
                Assert.True(reads.TryTake(out var read, TimeSpan.FromSeconds(30)));
                Assert.False(string.IsNullOrEmpty(read.PlateNumber));
                Assert.Contains(read.LprUnitSerialNumber, service.ConnectedUnits);
                Assert.NotEmpty(Directory.GetFiles(folder, "*.txt"));

                Assert.True(greetings.TryTake(out var greeting, TimeSpan.FromSeconds(15)), "the updater service was not greeted");
                var sharpOS = Assert.IsType<SharpOSApplication>(greeting.MainApplication);
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, 18731), sharpOS.SecurityCenterEndPoint);
            }
        }

        /// <summary>
        /// A discovery request on the extension's discovery port is answered with the unit's identity:
        /// the extension, the service port and the LPR camera.
        /// </summary>
        [Fact]
        public void ADiscoveryRequestIsAnsweredWithTheUnitsIdentity()
        {
            using (var client = new UdpClient(0, AddressFamily.InterNetwork))
            {
                var request = Encoding.ASCII.GetBytes("AVUnitReq");
                client.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, 15000));
                var answer = client.ReceiveAsync();
                Assert.True(answer.Wait(TimeSpan.FromSeconds(10)));

                var lines = Encoding.ASCII.GetString(answer.Result.Buffer).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal("AVUnitResp", lines[0]);
                Assert.Contains("X:Security Center", lines);
                Assert.Contains("P:18001", lines);
                Assert.Contains("N:" + Environment.MachineName, lines);
                Assert.Contains(lines, l => l.StartsWith("LPR:", StringComparison.Ordinal));
            }
        }
    }
}
