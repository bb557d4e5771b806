using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Protocol.Client.Entities;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger.Interfaces;
using Lantedor.LicensePlateManagement.Protocol.Client.Net;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.EventArguments;
using Lantedor.LicensePlateManagement.Protocol.Common.Models;
using Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion;
using Lantedor.LicensePlateManagement.Protocol.Common.Models.Types;
using LpmServer;
using Xunit;

namespace LpmCommon.Tests
{
    public class LpmClientTests
    {
        private const string Psk = "unit-shared-key";
        private const string Thumbprint = "00112233445566778899AABBCCDDEEFF00112233";

        private class TraceLoggerFactory : ILoggerFactory, ILogger
        {
            public ILogger CreateLogger(string sourceName, Guid unitId) => this;

            public void TraceEvent(LoggerEvent loggerEvent, string message) => System.Diagnostics.Trace.WriteLine($"{loggerEvent}: {message}");
        }

        // The unit's client certificate (the requests go over http here, so only its presence counts).
        private static System.Security.Cryptography.X509Certificates.X509Certificate2 ClientCertificate()
        {
            var random = new Org.BouncyCastle.Security.SecureRandom();
            var keyPairGenerator = new Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator();
            keyPairGenerator.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(random, 1024));
            var keyPair = keyPairGenerator.GenerateKeyPair();
            var generator = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            var name = new Org.BouncyCastle.Asn1.X509.X509Name("CN=SN-42");
            generator.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.One);
            generator.SetSubjectDN(name);
            generator.SetIssuerDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(keyPair.Public);
            var certificate = generator.Generate(new Org.BouncyCastle.Crypto.Operators.Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private, random));
            return new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate.GetEncoded());
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static async Task<T> WaitFor<T>(TaskCompletionSource<T> source)
        {
            var done = await Task.WhenAny(source.Task, Task.Delay(TimeSpan.FromSeconds(30)));
            Assert.True(done == source.Task, "timed out");
            return source.Task.Result;
        }

        [Fact]
        public async Task Client_registers_keeps_alive_sends_a_read_syncs_the_clock_and_takes_pushed_notifications()
        {
            string uri = $"http://localhost:{FreePort()}/";
            using (var server = new LpmServerStandIn(uri, Psk, Thumbprint) { Latitude = 45.5, Longitude = -73.6 })
            {
                var unitId = Guid.NewGuid();
                var configuration = new LpmClientConfiguration(new List<ServerInformation> { new ServerInformation { Uri = uri, CertificateThumbprint = Thumbprint } }, Psk, unitId, "SN-42");
                var clientCertificate = ClientCertificate();

                using (var client = SecurityCenterClientFactory.CreateSecurityCenterClient(configuration, clientCertificate, new TraceLoggerFactory()))
                {
                    var connected = new TaskCompletionSource<bool>();
                    var clock = new TaskCompletionSource<DateTime>();
                    var gps = new TaskCompletionSource<GpsInfo>();
                    var trigger = new TaskCompletionSource<string>();
                    client.ConnectionChanged += (s, e) => { if (e.ConnectionResult.Connected) connected.TrySetResult(true); };
                    client.ClockUpdateScheduled += (s, e) => clock.TrySetResult(e.UpdatedDateTimeUtc);
                    client.GpsCoordinatesChanged += (s, e) => gps.TrySetResult(e.GpsInfo);
                    client.TriggerRead += (s, e) => trigger.TrySetResult(e.DeviceName);
                    client.KeepAliveInterval = TimeSpan.FromMilliseconds(200);

                    _ = client.Connect(new UnitInformation { SerialNumber = "SN-42", MachineName = "unit", LprCameraNames = new List<string> { "Lpr Camera" } });
                    await WaitFor(connected);
                    Assert.Equal("SN-42", server.RegisteredUnits[unitId]);

                    // The clock sync starts once connected.
                    Assert.True(Math.Abs((await WaitFor(clock) - DateTime.UtcNow).TotalSeconds) < 30);

                    SpinWait.SpinUntil(() => server.KeepAlives.Count >= 2, TimeSpan.FromSeconds(30));
                    Assert.True(server.KeepAlives.Count >= 2);

                    var readId = Guid.NewGuid();
                    Assert.True(await client.SendReadAsync(new ReadInfo { ReadId = readId, PlateNumber = "ABC123", DeviceName = "Lpr Camera", TimeStampUtc = DateTime.UtcNow, SerialNumber = "SN-42" }));
                    Assert.Contains(server.Reads, r => r.ReadId == readId && r.PlateNumber == "ABC123");

                    server.Notify(NotificationType.GpsCoordinatesUpdated);
                    var coordinates = (await WaitFor(gps)).Coordinates;
                    Assert.Equal(45.5, coordinates.Latitude);
                    Assert.Equal(-73.6, coordinates.Longitude);

                    server.Notify(NotificationType.TriggerRead, "{\"DeviceName\":\"Lpr Camera\"}");
                    Assert.Equal("Lpr Camera", await WaitFor(trigger));
                }
            }
        }

        [Fact]
        public async Task Client_with_another_preshared_key_is_refused()
        {
            string uri = $"http://localhost:{FreePort()}/";
            using (new LpmServerStandIn(uri, Psk, Thumbprint))
            {
                var configuration = new LpmClientConfiguration(new List<ServerInformation> { new ServerInformation { Uri = uri, CertificateThumbprint = Thumbprint } }, "another key", Guid.NewGuid(), "SN-42");
                var clientCertificate = ClientCertificate();
                using (var client = SecurityCenterClientFactory.CreateSecurityCenterClient(configuration, clientCertificate, new TraceLoggerFactory()))
                {
                    _ = client.Connect(new UnitInformation { SerialNumber = "SN-42" });
                    await Task.Delay(TimeSpan.FromSeconds(3));
                    Assert.False(client.IsConnected);
                    Assert.False(await client.SendReadAsync(new ReadInfo { PlateNumber = "ABC123" }));
                }
            }
        }
    }
}
