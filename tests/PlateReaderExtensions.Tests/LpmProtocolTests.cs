using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lantedor.LicensePlateManagement.PlateReader.Certificate;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.Protocol.Common.Models;
using LpmServer;
using Newtonsoft.Json;
using PlateReaderTesting;
using Xunit;

namespace PlateReaderExtensions.Tests
{
    /// <summary>
    /// One start of the program configured for the LPM protocol instead of an extension (no extension in User.config,
    /// the LPM settings the protocol manager saved, Config/LpmProtocolSettings.json), with the LPM server stand-in on
    /// loopback; the unit's certificate is the portal's active one, made as the program makes it.
    /// </summary>
    public sealed class LpmRun : PlateReaderProgram
    {
        private const string PreSharedKey = "unit-shared-key";
        private readonly CertificateManager m_certificates = new CertificateManager();
        private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 m_certificate;

        public LpmRun()
        {
            var uri = $"http://localhost:{FreePort()}/";
            Server = new LpmServerStandIn(uri, PreSharedKey, "00112233445566778899AABBCCDDEEFF00112233");
            File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(new LpmProtocolSettings
            {
                PSK = PreSharedKey,
                UnitId = UnitId,
                Servers = new List<ServerInformation> { new ServerInformation { Uri = uri, CertificateThumbprint = Server.CertificateThumbprint } }
            }));
            m_certificate = m_certificates.GenerateNewSelfSignedCertificate();
            Start(18580, 18943, configuration => configuration.PortalSecurityConfiguration.ActiveCertificateThumbprint = m_certificate.Thumbprint);
        }

        public LpmServerStandIn Server { get; }

        public Guid UnitId { get; } = Guid.NewGuid();

        private static string SettingsPath => Path.Combine(Bin, "Config", "LpmProtocolSettings.json");

        public override void Dispose()
        {
            try
            {
                base.Dispose();
                Server.Dispose();
            }
            finally
            {
                File.Delete(SettingsPath);
                m_certificates.RemoveCertificate(m_certificate, CertificateType.SelfSigned);
            }
        }
    }

    public class LpmProtocolTests : IClassFixture<LpmRun>
    {
        private readonly LpmRun m_run;

        public LpmProtocolTests(LpmRun run)
        {
            m_run = run;
        }

        /// <summary>The program registers the unit with the LPM server and sends it its reads.</summary>
        [Fact]
        public void TheProgramRegistersWithTheLpmServerAndSendsItsReads()
        {
            Assert.True(PlateReaderProgram.WaitUntil(() => m_run.Server.RegisteredUnits.ContainsKey(m_run.UnitId)), "not registered; the program said: " + m_run.Log);
            Assert.Equal("SIM0001", m_run.Server.RegisteredUnits[m_run.UnitId]);
            Assert.True(PlateReaderProgram.WaitUntil(() => m_run.Server.Reads.Any()), "no read sent; the program said: " + m_run.Log);
            var read = m_run.Server.Reads.First();
            Assert.Contains(read.PlateNumber, new[] { "ABC123", "XYZ789" });
            Assert.Equal("SIM0001", read.SerialNumber);
        }
    }
}
