// Stand-in for Windows certreq.exe, for the two uses of PlateReader.Certificate's Certificates:
//   certreq -f -q -new <request info file> <request file>: makes an RSA key and a PKCS#10 request
//     from the [NewRequest] Subject, KeyLength and the DNS/ipaddress names of the info file, writes
//     the request (base64) and lists the pending request in the local machine REQUEST store, as
//     certreq does; its key is kept in a PKCS#12 file under the common application data folder
//     (certreq/<thumbprint>.pfx), since Mono's stores keep no private keys.
//   certreq -accept "<certificate file>" -q: pairs the signed certificate with its pending key,
//     installs it in the local machine My store and drops the pending request.
// Exit codes: 0 done, -2146762487 (CERT_E_UNTRUSTEDROOT) root not trusted, 1 other failures.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace CertReq
{
    internal static class Program
    {
        private const int UntrustedRoot = -2146762487;
        private const string RequestStore = "REQUEST";
        private static readonly SecureRandom Random = new SecureRandom();
        private static readonly string PendingKeys = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "certreq");

        private static int Main(string[] args)
        {
            try
            {
                var files = args.Where(a => !a.StartsWith("-")).ToList();
                if (args.Contains("-new") && files.Count == 2)
                {
                    return New(files[0], files[1]);
                }

                if (args.Contains("-accept") && files.Count == 1)
                {
                    return Accept(files[0]);
                }

                Console.Error.WriteLine("usage: certreq -new <inf> <req> | certreq -accept <cer>");
                return 1;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static int New(string infoPath, string requestPath)
        {
            string info = File.ReadAllText(infoPath);
            string subject = Regex.Match(info, "^Subject=\"(.*)\"", RegexOptions.Multiline).Groups[1].Value;
            int keyLength = int.Parse(Regex.Match(info, "^KeyLength=(\\d+)", RegexOptions.Multiline).Groups[1].Value);
            var names = new List<GeneralName>();
            foreach (Match m in Regex.Matches(info, "(DNS|ipaddress)=([^&\"\\r\\n]+)"))
            {
                names.Add(new GeneralName(m.Groups[1].Value == "DNS" ? GeneralName.DnsName : GeneralName.IPAddress, m.Groups[2].Value));
            }

            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(Random, keyLength));
            AsymmetricCipherKeyPair keyPair = generator.GenerateKeyPair();
            var name = new X509Name(subject);

            var extensions = new X509ExtensionsGenerator();
            extensions.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(names.ToArray()));
            extensions.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.IdKPServerAuth));
            var attributes = new DerSet(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(extensions.Generate())));
            var request = new Pkcs10CertificationRequest(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private, Random), name, keyPair.Public, attributes);
            File.WriteAllText(requestPath, "-----BEGIN NEW CERTIFICATE REQUEST-----\r\n"
                + Convert.ToBase64String(request.GetEncoded(), Base64FormattingOptions.InsertLineBreaks)
                + "\r\n-----END NEW CERTIFICATE REQUEST-----\r\n");

            // The pending key is kept as a self-signed certificate of the request, with its key.
            var pending = new X509V3CertificateGenerator();
            pending.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            pending.SetSubjectDN(name);
            pending.SetIssuerDN(name);
            pending.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            pending.SetNotAfter(DateTime.UtcNow.AddYears(1));
            pending.SetPublicKey(keyPair.Public);
            var pendingCertificate = pending.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private, Random));
            var pendingPlatformCertificate = new X509Certificate2(pendingCertificate.GetEncoded());
            Directory.CreateDirectory(PendingKeys);
            // Written by BouncyCastle, which reads it back: Mono's export now and then writes a key integer
            // with a leading zero that BouncyCastle refuses.
            File.WriteAllBytes(Path.Combine(PendingKeys, pendingPlatformCertificate.Thumbprint + ".pfx"), ToPkcs12(pendingCertificate, keyPair.Private));
            AddToStore(RequestStore, pendingPlatformCertificate);
            return 0;
        }

        private static int Accept(string certificatePath)
        {
            var signed = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(certificatePath));
            var platformSigned = new X509Certificate2(signed.GetEncoded());
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                if (!chain.Build(platformSigned) && chain.ChainStatus.Any(s => s.Status == X509ChainStatusFlags.UntrustedRoot || s.Status == X509ChainStatusFlags.PartialChain))
                {
                    return UntrustedRoot;
                }
            }

            var store = new X509Store(RequestStore, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                var pending = store.Certificates.OfType<X509Certificate2>().FirstOrDefault(c => c.GetPublicKeyString() == platformSigned.GetPublicKeyString());
                string pendingKey = pending == null ? null : Path.Combine(PendingKeys, pending.Thumbprint + ".pfx");
                if (pendingKey == null || !File.Exists(pendingKey))
                {
                    Console.Error.WriteLine("No pending request for this certificate.");
                    return 1;
                }

                var pendingStore = new Pkcs12Store(new MemoryStream(File.ReadAllBytes(pendingKey)), new char[0]);
                string alias = pendingStore.Aliases.Cast<string>().First(pendingStore.IsKeyEntry);
                AddToStore(StoreName.My.ToString(), ToPlatformCertificate(signed, pendingStore.GetKey(alias).Key));
                store.Remove(pending);
                File.Delete(pendingKey);
                return 0;
            }
            finally
            {
                store.Close();
            }
        }

        private static X509Certificate2 ToPlatformCertificate(Org.BouncyCastle.X509.X509Certificate certificate, AsymmetricKeyParameter privateKey)
        {
            return new X509Certificate2(ToPkcs12(certificate, privateKey), string.Empty, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
        }

        private static byte[] ToPkcs12(Org.BouncyCastle.X509.X509Certificate certificate, AsymmetricKeyParameter privateKey)
        {
            var pkcs12 = new Pkcs12Store();
            var entry = new X509CertificateEntry(certificate);
            pkcs12.SetKeyEntry("certificate", new AsymmetricKeyEntry(privateKey), new[] { entry });
            using (var stream = new MemoryStream())
            {
                pkcs12.Save(stream, new char[0], Random);
                return stream.ToArray();
            }
        }

        private static void AddToStore(string storeName, X509Certificate2 certificate)
        {
            var store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            store.Close();
        }
    }
}
