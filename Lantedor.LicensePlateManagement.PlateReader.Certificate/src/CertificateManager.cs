using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Sharp.Interfaces;

namespace Lantedor.LicensePlateManagement.PlateReader.Certificate
{
    /// <summary>
    /// Manages the unit's certificates in the local machine stores, with copies in the certificates
    /// folder: "&lt;type&gt;.cer" names the certificate of each <see cref="CertificateType"/>,
    /// "&lt;type&gt;.pfx" and "&lt;thumbprint&gt;.pfx" keep it with its private key.
    /// </summary>
    public class CertificateManager : ICertificateManager
    {
        private const string RequestStoreName = "REQUEST";
        private const string ServerAuthenticationOid = "1.3.6.1.5.5.7.3.1";
        private const int KeySize = 2048;

        private static readonly Dictionary<CertificateType, StoreName> StoreNames = new Dictionary<CertificateType, StoreName>
        {
            { CertificateType.SelfSigned, StoreName.My },
            { CertificateType.Generated, StoreName.My },
            { CertificateType.CertificateAuthority, StoreName.My },
            { CertificateType.Intermediate, StoreName.CertificateAuthority },
            { CertificateType.Driver, StoreName.TrustedPublisher },
            { CertificateType.CloudUpdate, StoreName.My },
            { CertificateType.FileTransfer, StoreName.My }
        };

        public CertificateManager()
        {
            CertificatesDirectory = global::Sharp.Hal.Emulator.HardwareAbstractionFactory.Current.Directories.CertificateInstallerBaseDirectory;
        }

        public string CertificatesDirectory { get; }

        public void AddCertificateToStore(X509Certificate2 certificate, CertificateType certificateType)
        {
            AddCertificateToStore(certificate, StoreNames[certificateType]);
            WriteFile(certificateType + ".cer", certificate.Export(X509ContentType.Cert));
        }

        public void AddCertificateToStore(X509Certificate2 certificate, StoreName storeName)
        {
            UseStore(storeName.ToString(), OpenFlags.ReadWrite, store => store.Add(certificate));
        }

        public bool BindCertificateToPort(string thumbprint, uint httpPort)
        {
            var certificate = GetCertificate(thumbprint);
            if (certificate == null)
            {
                return false;
            }

            HttpApi.BindCertificate(certificate, httpPort);
            if (Type.GetType("Mono.Runtime") != null)
            {
                BindForMonoHttpListener(thumbprint, httpPort);
            }

            return HttpApi.IsPortBinded(certificate, httpPort);
        }

        // Mono's HttpListener serves an https port with <ApplicationData>/.mono/httplistener/<port>.cer and .pvk
        // (the private key as a PVK blob), not with http.sys's binding; Mono's X509Store keeps no private key, so
        // the key comes from the certificate's copy on disk.
        private void BindForMonoHttpListener(string thumbprint, uint httpPort)
        {
            var certificate = new[] { GetCertificateFromFile(thumbprint) }.Concat(StoreNames.Keys.Select(t => GetCertificateFromFile(t)))
                .FirstOrDefault(c => c != null && c.HasPrivateKey && c.Thumbprint == thumbprint);
            if (certificate == null)
            {
                return;
            }

            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, httpPort + ".cer"), certificate.Export(X509ContentType.Cert));
            var key = ((RSACryptoServiceProvider)certificate.PrivateKey).ExportCspBlob(true);
            using (var pvk = new BinaryWriter(File.Create(Path.Combine(folder, httpPort + ".pvk"))))
            {
                foreach (var value in new uint[] { 0xb0b5f11e, 0, 1, 0, 0, (uint)key.Length })
                {
                    pvk.Write(value);
                }

                pvk.Write(key);
            }
        }

        public void DeleteCertificate(string thumbprint)
        {
            RemoveFromStore(StoreName.My.ToString(), thumbprint);
            DeleteFile(thumbprint + ".pfx");
        }

        public void DeleteSigningRequest(string thumbprint)
        {
            RemoveFromStore(RequestStoreName, thumbprint);
        }

        public string ExportCertificateToDisk(X509Certificate2 certificateWithPrivateKey, CertificateType certificateType)
        {
            if (certificateWithPrivateKey.HasPrivateKey)
            {
                WriteFile(certificateType + ".pfx", certificateWithPrivateKey.Export(X509ContentType.Pfx, string.Empty));
            }

            return WriteFile(certificateType + ".cer", certificateWithPrivateKey.Export(X509ContentType.Cert));
        }

        public void FixCertificateExportOnDisk()
        {
            foreach (CertificateType certificateType in StoreNames.Keys)
            {
                var certificate = GetCertificate(certificateType, true);
                if (certificate != null && certificate.HasPrivateKey && !File.Exists(PathOf(certificateType + ".pfx")))
                {
                    ExportCertificateToDisk(certificate, certificateType);
                }
            }
        }

        public void FixCertificateMissingOnDisk(X509Certificate2 certificate)
        {
            if (certificate.HasPrivateKey && !File.Exists(PathOf(certificate.Thumbprint + ".pfx")))
            {
                WriteFile(certificate.Thumbprint + ".pfx", certificate.Export(X509ContentType.Pfx, string.Empty));
            }
        }

        public X509Certificate2 FixCertificateMissingFromStore(string thumbprint)
        {
            var certificate = GetCertificateFromFile(thumbprint);
            if (certificate == null)
            {
                throw new CertificateNotFoundException($"No copy of the certificate {thumbprint} in {CertificatesDirectory}.", thumbprint);
            }

            AddCertificateToStore(certificate, StoreName.My);
            return certificate;
        }

        public void GenerateCertificateSigningRequest(CertificationRequest csr)
        {
            string subject = Subject(csr.ServerName, csr.Organization, csr.OrganizationUnit, csr.Locality, csr.State, csr.CountryCode);
            Directory.CreateDirectory(CertificatesDirectory);
            Certificates.GenerateCertificateSigningRequest(subject, csr.ServerName, csr.IPv4Address, csr.IPv6Addresses ?? new string[0],
                PathOf("request.inf"), PathOf("request.csr"));
        }

        public X509Certificate2 GenerateCloudUpdateCertificate(string macAddress)
        {
            var certificate = Certificates.GenerateSelfSignedClientCertificate($"CN={macAddress}", DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(20),
                CertificateType.CloudUpdate.ToString(), KeySize);
            AddCertificateToStore(certificate, CertificateType.CloudUpdate);
            ExportCertificateToDisk(certificate, CertificateType.CloudUpdate);
            return certificate;
        }

        public X509Certificate2 GenerateNewSelfSignedCertificate()
        {
            var ipv4 = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.Loopback;
            return GenerateSelfSignedCertificate(new SelfSignedCertificationRequest
            {
                ServerName = Dns.GetHostName(),
                IPv4Address = ipv4.ToString(),
                IPv6Addresses = new string[0],
                FriendlyName = CertificateType.SelfSigned.ToString(),
                Validity = 10
            });
        }

        public X509Certificate2 GenerateSelfSignedCertificate(SelfSignedCertificationRequest request)
        {
            string subject = Subject(request.ServerName, request.Organization, request.OrganizationUnit, request.Locality, request.State, request.CountryCode);
            var certificate = Certificates.GenerateSelfSignedCertificate(subject, Guid.NewGuid().ToString(), request.ServerName, request.IPv4Address,
                request.IPv6Addresses ?? new string[0], DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(request.Validity), request.FriendlyName, KeySize);
            AddCertificateToStore(certificate, CertificateType.SelfSigned);
            ExportCertificateToDisk(certificate, CertificateType.SelfSigned);
            // The unit's generated certificate, as the portal hands it out (generatedcertificate.cer).
            WriteFile(CertificateType.Generated + ".cer", certificate.Export(X509ContentType.Cert));
            return certificate;
        }

        public X509Certificate2 GetCertificate(CertificateType certificateType, bool fromStoreOnly)
        {
            var certificate = ReadFile(certificateType + ".cer");
            var fromStore = certificate == null ? null : FindInStore(StoreNames[certificateType].ToString(), certificate.Thumbprint);
            return fromStore ?? (fromStoreOnly ? null : GetCertificateFromFile(certificateType));
        }

        public X509Certificate2 GetCertificate(string thumbprint)
        {
            return FindInStore(StoreName.My.ToString(), thumbprint);
        }

        public X509Certificate2 GetRootCertificate(string thumbprint)
        {
            return FindInStore(StoreName.Root.ToString(), thumbprint);
        }

        public X509Certificate2 GetCertificateBySubjectName(string subjectName)
        {
            X509Certificate2 found = null;
            UseStore(StoreName.My.ToString(), OpenFlags.ReadOnly, store =>
                found = store.Certificates.Find(X509FindType.FindBySubjectName, subjectName, false).OfType<X509Certificate2>().FirstOrDefault());
            return found;
        }

        public byte[] GetCertificateContent(CertificateType certificateType, bool fromStoreOnly)
        {
            return GetCertificate(certificateType, fromStoreOnly)?.Export(X509ContentType.Cert);
        }

        public byte[] GetCertificateContent(string thumbprint)
        {
            return GetCertificate(thumbprint)?.Export(X509ContentType.Cert);
        }

        public X509Certificate2 GetCertificateFromFile(CertificateType certificateType)
        {
            return ReadFile(certificateType + ".pfx") ?? ReadFile(certificateType + ".cer");
        }

        public X509Certificate2 GetCertificateFromFile(string thumbprint)
        {
            return ReadFile(thumbprint + ".pfx");
        }

        public CertificateInfos GetCertificateInfos(CertificateType certificateType, bool fromStoreOnly)
        {
            var certificate = GetCertificate(certificateType, fromStoreOnly);
            return certificate == null ? null : ToInfos(certificate, false);
        }

        public List<CertificateInfos> GetCertificateRequests()
        {
            var requests = new List<CertificateInfos>();
            UseStore(RequestStoreName, OpenFlags.ReadOnly, store => requests.AddRange(store.Certificates.OfType<X509Certificate2>().Select(c => ToInfos(c, true))));
            return requests;
        }

        public X509Certificate2 GetDriverCertificate()
        {
            return GetCertificateFromFile(CertificateType.Driver);
        }

        public List<CertificateInfos> GetServerAuthenticationCertificates()
        {
            var certificates = new List<CertificateInfos>();
            UseStore(StoreName.My.ToString(), OpenFlags.ReadOnly, store => certificates.AddRange(store.Certificates.OfType<X509Certificate2>()
                .Where(c => c.HasPrivateKey && c.Extensions.OfType<X509EnhancedKeyUsageExtension>().Any(e => e.EnhancedKeyUsages[ServerAuthenticationOid] != null))
                .Select(c => ToInfos(c, false))));
            return certificates;
        }

        public InstallResult InstallSignedCertificate(byte[] certificate, out CertificateException certificateException)
        {
            certificateException = null;
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, certificate);
                Certificates.AcceptCertificateSigningRequest(path);
                return InstallResult.NoError;
            }
            catch (CertificateException e)
            {
                certificateException = e;
                return e.Result;
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                certificateException = new CertificateException("The file is not a certificate.", InstallResult.WrongFile, e);
                return InstallResult.WrongFile;
            }
            finally
            {
                File.Delete(path);
            }
        }

        public bool IsCertificateInStore(StoreName storeName, string thumbprint)
        {
            return FindInStore(storeName.ToString(), thumbprint) != null;
        }

        public void RemoveCertificate(X509Certificate2 certificate, CertificateType certificateType)
        {
            RemoveFromStore(StoreNames[certificateType].ToString(), certificate.Thumbprint);
            if (ReadFile(certificateType + ".cer")?.Thumbprint == certificate.Thumbprint)
            {
                DeleteFile(certificateType + ".cer");
                DeleteFile(certificateType + ".pfx");
            }
        }

        public void RenameCertificateFile(CertificateType certificateType, string thumbprint)
        {
            string source = PathOf(certificateType + ".pfx");
            string destination = PathOf(thumbprint + ".pfx");
            if (File.Exists(source) && !File.Exists(destination))
            {
                File.Move(source, destination);
            }
        }

        public bool RequestForKeyExists(X509Certificate2 pendingCertificate)
        {
            bool exists = false;
            string publicKey = pendingCertificate.GetPublicKeyString();
            UseStore(RequestStoreName, OpenFlags.ReadOnly, store => exists = store.Certificates.OfType<X509Certificate2>().Any(r => r.GetPublicKeyString() == publicKey));
            return exists;
        }

        private static string Subject(string serverName, string organization, string organizationUnit, string locality, string state, string countryCode)
        {
            var parts = new List<string> { $"CN={serverName}" };
            if (!string.IsNullOrEmpty(organizationUnit)) parts.Add($"OU={organizationUnit}");
            if (!string.IsNullOrEmpty(organization)) parts.Add($"O={organization}");
            if (!string.IsNullOrEmpty(locality)) parts.Add($"L={locality}");
            if (!string.IsNullOrEmpty(state)) parts.Add($"ST={state}");
            if (!string.IsNullOrEmpty(countryCode)) parts.Add($"C={countryCode}");
            return string.Join(", ", parts);
        }

        private static CertificateInfos ToInfos(X509Certificate2 certificate, bool isRequest)
        {
            return new CertificateInfos
            {
                Algorithm = certificate.SignatureAlgorithm.FriendlyName,
                FriendlyName = certificate.FriendlyName,
                IsSelfSigned = certificate.Subject == certificate.Issuer,
                IsRequest = isRequest,
                Issuer = certificate.Issuer,
                Pem = "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(certificate.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----",
                Subject = certificate.Subject,
                Thumbprint = certificate.Thumbprint,
                ValidFrom = certificate.NotBefore,
                ValidTo = certificate.NotAfter
            };
        }

        private static void UseStore(string storeName, OpenFlags flags, Action<X509Store> action)
        {
            var store = new X509Store(storeName, StoreLocation.LocalMachine);
            try
            {
                store.Open(flags);
                action(store);
            }
            finally
            {
                store.Close();
            }
        }

        private static X509Certificate2 FindInStore(string storeName, string thumbprint)
        {
            if (string.IsNullOrEmpty(thumbprint))
            {
                return null;
            }

            X509Certificate2 found = null;
            UseStore(storeName, OpenFlags.ReadOnly, store =>
                found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).OfType<X509Certificate2>().FirstOrDefault());
            return found;
        }

        private static void RemoveFromStore(string storeName, string thumbprint)
        {
            UseStore(storeName, OpenFlags.ReadWrite, store =>
                store.RemoveRange(store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false)));
        }

        private string PathOf(string fileName)
        {
            return Path.Combine(CertificatesDirectory, fileName);
        }

        private string WriteFile(string fileName, byte[] content)
        {
            Directory.CreateDirectory(CertificatesDirectory);
            string path = PathOf(fileName);
            File.WriteAllBytes(path, content);
            return path;
        }

        private X509Certificate2 ReadFile(string fileName)
        {
            string path = PathOf(fileName);
            return File.Exists(path)
                ? new X509Certificate2(path, string.Empty, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet)
                : null;
        }

        private void DeleteFile(string fileName)
        {
            string path = PathOf(fileName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
