using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Lantedor.LicensePlateManagement.PlateReader.Certificate;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Sharp.Interfaces;
using Xunit;

namespace LpmCommon.Tests
{
    public class CertificateManagerTests
    {
        [Fact]
        public void Self_signed_server_certificate_is_stored_found_exported_and_restored_from_disk()
        {
            var manager = new CertificateManager();

            X509Certificate2 certificate = manager.GenerateNewSelfSignedCertificate();
            try
            {
                Assert.True(certificate.HasPrivateKey);
                Assert.Equal(certificate.Thumbprint, manager.GetCertificate(certificate.Thumbprint)?.Thumbprint);
                Assert.Equal(certificate.Thumbprint, manager.GetCertificate(CertificateType.SelfSigned, true)?.Thumbprint);
                Assert.True(manager.BindCertificateToPort(certificate.Thumbprint, 44300));
                HttpApi.UnbindCertificate(44300);

                string cer = Path.Combine(manager.CertificatesDirectory, "SelfSigned.cer");
                Assert.Equal(certificate.RawData, File.ReadAllBytes(cer));
                Assert.Equal(certificate.RawData, manager.GetCertificateContent(CertificateType.SelfSigned, true));

                manager.RenameCertificateFile(CertificateType.SelfSigned, certificate.Thumbprint);
                manager.DeleteCertificate(certificate.Thumbprint);
                Assert.Null(manager.GetCertificate(certificate.Thumbprint));
                Assert.Throws<CertificateNotFoundException>(() => manager.FixCertificateMissingFromStore(certificate.Thumbprint));

                File.WriteAllBytes(Path.Combine(manager.CertificatesDirectory, certificate.Thumbprint + ".pfx"), certificate.Export(X509ContentType.Pfx, string.Empty));
                Assert.True(manager.FixCertificateMissingFromStore(certificate.Thumbprint).HasPrivateKey);
                Assert.True(manager.IsCertificateInStore(StoreName.My, certificate.Thumbprint));
            }
            finally
            {
                manager.DeleteCertificate(certificate.Thumbprint);
            }
        }
    }
}

namespace LpmCommon.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using Lantedor.LicensePlateManagement.PlateReader.Certificate;
    using Lantedor.LicensePlateManagement.PlateReader.Configuration;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Crypto.Generators;
    using Org.BouncyCastle.Crypto.Operators;
    using Org.BouncyCastle.Pkcs;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.X509;
    using Sharp.Interfaces;
    using Xunit;

    public class CertificateSigningRequestTests
    {
        [Fact]
        public void Signed_reply_to_the_request_is_installed_with_its_key_and_a_foreign_one_is_refused()
        {
            // certreq (the stand-in built beside the tests) is run by name.
            Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            var manager = new CertificateManager();
            var earlierRequests = manager.GetCertificateRequests().Select(r => r.Thumbprint).ToList();
            manager.GenerateCertificateSigningRequest(new CertificationRequest { ServerName = "unit42", IPv4Address = "127.0.0.1", IPv6Addresses = new string[0], Organization = "Test" });
            string pem = File.ReadAllText(Path.Combine(manager.CertificatesDirectory, "request.csr"));
            var request = new Pkcs10CertificationRequest(Convert.FromBase64String(pem.Replace("-----BEGIN NEW CERTIFICATE REQUEST-----", "").Replace("-----END NEW CERTIFICATE REQUEST-----", "")));

            var random = new SecureRandom();
            var keys = new RsaKeyPairGenerator();
            keys.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(random, 2048));
            var caKey = keys.GenerateKeyPair();
            var caName = new X509Name("CN=Test Root");
            var ca = Issue(caName, caName, caKey.Public, caKey.Private, random);
            var signed = Issue(caName, request.GetCertificationRequestInfo().Subject, request.GetPublicKey(), caKey.Private, random);
            var root = new X509Certificate2(ca.GetEncoded());
            var rootStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            rootStore.Open(OpenFlags.ReadWrite);
            rootStore.Add(root);
            try
            {
                Assert.Single(manager.GetCertificateRequests().Where(r => !earlierRequests.Contains(r.Thumbprint)));
                Assert.Equal(InstallResult.NoError, manager.InstallSignedCertificate(signed.GetEncoded(), out CertificateException error));
                var installed = manager.GetCertificate(new X509Certificate2(signed.GetEncoded()).Thumbprint);
                Assert.NotNull(installed);
                Assert.Empty(manager.GetCertificateRequests().Where(r => !earlierRequests.Contains(r.Thumbprint)));

                Assert.Equal(InstallResult.NoCorrespondingSigningRequestFound, manager.InstallSignedCertificate(ca.GetEncoded(), out error));
                Assert.Equal(InstallResult.NoCorrespondingSigningRequestFound, error.Result);
                manager.DeleteCertificate(installed.Thumbprint);
            }
            finally
            {
                manager.RemoveCertificate(new X509Certificate2(signed.GetEncoded()), CertificateType.Intermediate);
                rootStore.Remove(root);
                rootStore.Close();
            }
        }

        private static Org.BouncyCastle.X509.X509Certificate Issue(X509Name issuer, X509Name subject, Org.BouncyCastle.Crypto.AsymmetricKeyParameter publicKey, Org.BouncyCastle.Crypto.AsymmetricKeyParameter signingKey, SecureRandom random)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            generator.SetIssuerDN(issuer);
            generator.SetSubjectDN(subject);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(30));
            generator.SetPublicKey(publicKey);
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", signingKey, random));
        }
    }
}
