/*
 * Creates and installs the server's X.509 certificates by two routes.
 * GenerateSelfSignedCertificate and GenerateSelfSignedClientCertificate use BouncyCastle to build
 * an RSA key pair and a self-signed certificate. They save the pair as a PKCS#12 file and reload
 * that file as an X509Certificate2 whose key is persisted in the machine key set.
 * GenerateCertificateSigningRequest instead writes a request info file and has certreq.exe create
 * the request and its key. AcceptCertificateSigningRequest later takes the signed reply and runs
 * certreq.exe -accept, so it depends on that earlier request still being known. Failures of the
 * certreq steps surface as CertificateException carrying an InstallResult code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.Sharp.Common.Helpers;
using Sharp.Interfaces;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using IPAddress = System.Net.IPAddress;
using SecureRandom = Org.BouncyCastle.Security.SecureRandom;

namespace Lantedor.LicensePlateManagement.PlateReader.Certificate
{
    /// <summary>
    /// Holds no state between calls apart from the two constants; each method works only from its
    /// arguments, files on disk and the helpers it creates.
    /// </summary>
    internal static class Certificates
    {
        /// <summary>
        /// Executable run by both request methods, passed by bare name to ProcessExecute.
        /// </summary>
        private const string CertReq = "certreq.exe";
        /// <summary>
        /// Name handed to every ProcessExecute instance, shared by the generate and accept calls.
        /// </summary>
        private const string SourceName = "CertificateManager (Verbose)";

        /// <summary>
        /// Accept (enroll) a signed certificate file.
        /// </summary>
        /// <param name="certificateFilePath">Existing certificate file considered for enrollment.</param>
        /// <exception cref="CertificateException">
        /// Raised if the certificate file cannot be found, no certificate request exists for it,
        /// the chain was processed, but terminated in a root certificate which is not trusted or if the certificate enrollment process failed.
        /// </exception>
        public static void AcceptCertificateSigningRequest(string certificateFilePath)
        {
            //NOTE: The Base 64 encoding in .cer file is expected
            if (!File.Exists(certificateFilePath))
            {
                // Checked up front so a missing file yields WrongFile rather than an
                // exception from the certificate load below.
                throw new CertificateException(
                    $"File not found : {certificateFilePath}. ",
                    InstallResult.WrongFile);
            }

            // Loaded only to match it against a pending request and, if needed, to add it to the
            // store; certreq still reads the file itself by its path.
            X509Certificate2 signedCertificate = new X509Certificate2(certificateFilePath);
            CertificateManager certificateManager = new CertificateManager();
            // Accepting goes ahead only when the CertificateManager reports a request for this
            // certificate's key, so a reply without its request stops here with
            // NoCorrespondingSigningRequestFound.
            if (!certificateManager.RequestForKeyExists(signedCertificate))
            {
                throw new CertificateException(
                    $"No valid certificate enrollment request exists for certificate : {certificateFilePath}. ",
                    InstallResult.NoCorrespondingSigningRequestFound);
            }

            //When you accept the certificate WITHOUT INSTALLING it, certreq.exe will enroll
            //the certificate in the certificate store for you.
            //Unfortunately, there's a known issue that causes certreq.exe to install the
            //certificate as a NON-HARDWARE certificate in cases when it can't create a
            //persisted key, even though you're specifically telling it you want a hardware certificate.
            //SEE : https://support.microsoft.com/en-us/help/2720067/enrolling-a-certificate-to-the-computer-certificate-store-in-windows
            //If there's no certificate yet, add it to the store before the accept step
            if (certificateManager.GetCertificate(
                CertificateType.Intermediate, true) == null)
            {
                // The signed certificate itself is added under the Intermediate type; on a later
                // call where one is already found, this step is skipped.
                certificateManager.AddCertificateToStore(
                    signedCertificate, CertificateType.Intermediate);
            }
            
            using (ProcessExecute certProcess = new ProcessExecute(SourceName))
            {
                // The path is quoted so spaces survive as one argument, and -q runs certreq
                // without interactive prompts; ProcessExecute's result is treated as the exit
                // code, 0 meaning success.
                int exitCode = certProcess.Execute(CertReq, $"-accept \"{certificateFilePath}\" -q");
                if (exitCode != 0)
                {
                    // This one exit code is reported as CertificateAuthorityNotTrusted; every other
                    // non-zero code becomes AcceptCSRFailed.
                    if (exitCode == -2146762487)
                    {
                        throw new CertificateException(
                            $"The certificate '{certificateFilePath}' chain was processed, but terminated in a root certificate which is not trusted by the trust provider.",
                            InstallResult.CertificateAuthorityNotTrusted);
                    }

                    // Formatted as hex, so a negative exit code prints in its 32-bit
                    // two's-complement form; for example, -1 shows as 0xFFFFFFFF.
                    throw new CertificateException(
                        $"Could not accept the certificate '{certificateFilePath}'. Unexpected result code '0x{exitCode:X}'.",
                        InstallResult.AcceptCSRFailed);
                }
            }
        }

        /// <summary>
        /// Generates a PKCS10 Certificate Signing Request (CSR) for the provided domain.
        /// </summary>
        /// <param name="subject">Name of the certificate.</param>
        /// <param name="serverName">Server name used to set the certificate subject.</param>
        /// <param name="ipv4">IPv4 address used to set the certificate subject.</param>
        /// <param name="ipv6">List of IPv6 addresses used to set the certificate subject.</param>
        /// <param name="requestFileInfoPath">Path of the request file info path.</param>
        /// <param name="requestFilePath">Path of the resulting CSR file.</param>
        public static void GenerateCertificateSigningRequest(string subject, string serverName, string ipv4, string[] ipv6, string requestFileInfoPath, string requestFilePath)
        {
            //The request file info contain a list of directives used by the SignRequest tool
            CreateRequestInfoFile(requestFileInfoPath, subject, serverName, ipv4, ipv6);
            // Runs only after CreateRequestInfoFile has written and closed the info file, since
            // certreq reads it from disk.
            using (ProcessExecute certProcess = new ProcessExecute(SourceName))
            {
                // certreq reads the info file and writes the request to requestFilePath; -f lets
                // it replace an existing output file.
                int exitCode = certProcess.Execute(CertReq, $"-f -q -new \"{requestFileInfoPath}\" \"{requestFilePath}\"");
                if (exitCode != 0)
                {
                    // The exit code is reported in decimal here, unlike the hex form used when
                    // accepting.
                    throw new CertificateException(
                        $"Could not generate a certificate signing request. Operation exited with code {exitCode}.",
                        InstallResult.CouldNotGenerateRequest);
                }
            }
        }

        /// <summary>
        /// Generate X509 Certificate
        /// </summary>
        /// <param name="certificateName"> Certificate name</param>
        /// <param name="password"> Certificate password</param>
        /// <param name="serverName"> DNS name of certificate </param>
        /// <param name="ipv4"> IPv4 IP Address of the computer</param>
        /// <param name="ipv6"> list of IPv6 IP addresses of the computer </param>
        /// <param name="validFrom"> Certificate validity starts from validFrom </param>
        /// <param name="validUntil"> Certificate validation ends to validUntil </param>
        /// <param name="friendlyName"> Friendly name of the Certificate </param>
        /// <param name="keySize"> Certificate size  </param>
        /// <param name="filename"> filename of certificate </param>
        public static X509Certificate2 GenerateSelfSignedCertificate(string certificateName, string password, string serverName,
            string ipv4, string[] ipv6, DateTime validFrom, DateTime validUntil, string friendlyName, int keySize, string filename = null)
        {
            // With no filename, the PKCS#12 data goes to a fresh temp file that the finally block
            // deletes after reloading; a given filename is created or overwritten and kept.
            FileInfo fileInfo = new FileInfo(string.IsNullOrEmpty(filename) ? Path.GetTempFileName() : filename);
            try
            {
                // Generating Random Numbers
                RsaKeyPairGenerator keyPairGenerator = new RsaKeyPairGenerator();
                // One generator feeds key generation, the serial number and signing, so all of
                // them draw from the same SHA256PRNG stream.
                SecureRandom random = SecureRandom.GetInstance("SHA256PRNG");
                // keySize is the RSA modulus length in bits, for example 2048.
                keyPairGenerator.Init(new KeyGenerationParameters(random, keySize));

                // The Certificate Generator
                AsymmetricCipherKeyPair subjectKeyPair = keyPairGenerator.GenerateKeyPair();
                // Signing with the subject's own private key, together with issuer equal to
                // subject below, is what makes the certificate self-signed.
                Asn1SignatureFactory signatureFactory = new Asn1SignatureFactory("SHA512WITHRSA", subjectKeyPair.Private, random);
                X509V3CertificateGenerator certificateGenerator = new X509V3CertificateGenerator();

                // The Certificate Name
                X509Name subjectDn = new X509Name(certificateName);
                // The serial is random in [1, long.MaxValue], so it always fits a positive signed
                // 64-bit value and is never zero.
                BigInteger serialNumber = BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(long.MaxValue), random);
                certificateGenerator.SetSerialNumber(serialNumber);
                certificateGenerator.SetSubjectDN(subjectDn);
                // Issuer and subject carry the same name, so the certificate names itself as its
                // issuer.
                certificateGenerator.SetIssuerDN(subjectDn);
                // validFrom and validUntil are passed to the generator as given, without being
                // compared.
                certificateGenerator.SetNotAfter(validUntil);
                certificateGenerator.SetNotBefore(validFrom);
                certificateGenerator.SetPublicKey(subjectKeyPair.Public);

                // Subject Alternative Names
                List<Asn1Encodable> subjectAlternativeNames = new List<Asn1Encodable>
                {
                    new GeneralName(GeneralName.DnsName, serverName),
                    new GeneralName(GeneralName.IPAddress, ipv4),
                    new GeneralName(GeneralName.IPAddress, IPAddress.Loopback.ToString())
                };

                // IPv6 addresses follow the DNS name, the IPv4 address and loopback; an empty
                // array adds nothing, and a null array throws here.
                foreach (string address in ipv6)
                {
                    subjectAlternativeNames.Add(new GeneralName(GeneralName.IPAddress, address));
                }

                // All names are wrapped in one DER sequence, which becomes the extension's value.
                DerSequence subjectAlternativeNamesExtension = new DerSequence(subjectAlternativeNames.ToArray());

                //See https://techcommunity.microsoft.com/t5/ask-the-directory-services-team/self-signed-certificates-for-ldap-servers/ba-p/399109
                certificateGenerator.AddExtension(X509Extensions.SubjectAlternativeName.Id, false, subjectAlternativeNamesExtension);

                //Authority Key Identifier Extension
                certificateGenerator.AddExtension(
                    Org.BouncyCastle.Asn1.X509.X509Extensions.AuthorityKeyIdentifier.Id, false,
                    new AuthorityKeyIdentifier(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(subjectKeyPair.Public), new GeneralNames(new GeneralName(subjectDn)), serialNumber));

                //Certificate Enhanced Key Usage
                certificateGenerator.AddExtension(Org.BouncyCastle.Asn1.X509.X509Extensions.ExtendedKeyUsage.Id, false,
                    new ExtendedKeyUsage(KeyPurposeID.IdKPServerAuth));

                // Signing happens here, so everything set on the generator beforehand is fixed
                // into the certificate.
                Org.BouncyCastle.X509.X509Certificate x509Certificate = certificateGenerator.Generate(signatureFactory);
                Pkcs12Store pkcs12Store = new Pkcs12Store();
                X509CertificateEntry entry = new X509CertificateEntry(x509Certificate);
                // Certificate and key share the alias friendlyName, and the key entry's chain
                // holds just this one certificate.
                pkcs12Store.SetCertificateEntry(friendlyName, entry);
                pkcs12Store.SetKeyEntry(friendlyName, new AsymmetricKeyEntry(subjectKeyPair.Private), new[] { entry });

                using (FileStream fileStream = fileInfo.Create())
                {
                    // The password encrypts the saved file; a null password throws at ToCharArray
                    // after the file is created but before any data is written.
                    pkcs12Store.Save(fileStream, password.ToCharArray(), SecureRandom.GetInstance("SHA256PRNG"));
                }

                // Reloading from disk turns the BouncyCastle objects into a platform certificate;
                // MachineKeySet with PersistKeySet keeps the private key in the machine key store
                // after a temp file is deleted.
                return new X509Certificate2(fileInfo.FullName, password,
                    X509KeyStorageFlags.Exportable | X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
            }
            finally
            {
                // Only a temp file made by this method is deleted; a caller's file is left in
                // place, also when an exception escapes.
                if (string.IsNullOrEmpty(filename))
                {
                    fileInfo.Delete();
                }
            }
        }

        /// <summary>
        /// Generate self signed client certificate
        /// </summary>
        /// <param name="certificateName"> Client certificate name</param>
        /// <param name="validFrom"> Certificate validity starts from validFrom </param>
        /// <param name="validUntil"> Certificate validity ends at validUntil </param>
        /// <param name="friendlyName"> Friendly name of the Certificate </param>
        /// <param name="keySize"> Certificate size  </param>
        /// <param name="filename"> filename of certificate </param>
        public static X509Certificate2 GenerateSelfSignedClientCertificate(string certificateName, DateTime validFrom, DateTime validUntil, string friendlyName,
            int keySize, string filename = null)
        {
            // Same file handling as the server variant: a temp file when no filename is given,
            // deleted in finally.
            FileInfo fileInfo = new FileInfo(string.IsNullOrEmpty(filename) ? Path.GetTempFileName() : filename);
            try
            {
                // Generating Random Numbers
                RsaKeyPairGenerator keyPairGenerator = new RsaKeyPairGenerator();
                SecureRandom random = SecureRandom.GetInstance("SHA256PRNG");
                keyPairGenerator.Init(new KeyGenerationParameters(random, keySize));

                // The Certificate Generator
                AsymmetricCipherKeyPair subjectKeyPair = keyPairGenerator.GenerateKeyPair();
                // Unlike the server variant, no subject alternative names are added, and the key
                // usage below is client rather than server authentication.
                Asn1SignatureFactory signatureFactory = new Asn1SignatureFactory("SHA512WITHRSA", subjectKeyPair.Private, random);
                X509V3CertificateGenerator certificateGenerator = new X509V3CertificateGenerator();

                // The Certificate Name
                X509Name subjectDn = new X509Name(certificateName);
                BigInteger serialNumber = BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(long.MaxValue), random);
                certificateGenerator.SetSerialNumber(serialNumber);
                certificateGenerator.SetSubjectDN(subjectDn);
                certificateGenerator.SetIssuerDN(subjectDn);
                certificateGenerator.SetNotAfter(validUntil);
                certificateGenerator.SetNotBefore(validFrom);
                certificateGenerator.SetPublicKey(subjectKeyPair.Public);

                //Authority Key Identifier Extension
                certificateGenerator.AddExtension(
                    Org.BouncyCastle.Asn1.X509.X509Extensions.AuthorityKeyIdentifier.Id, false,
                    new AuthorityKeyIdentifier(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(subjectKeyPair.Public), new GeneralNames(new GeneralName(subjectDn)), serialNumber));

                //Certificate Enhanced Key Usage
                certificateGenerator.AddExtension(Org.BouncyCastle.Asn1.X509.X509Extensions.ExtendedKeyUsage.Id, false,
                    new ExtendedKeyUsage(KeyPurposeID.IdKPClientAuth));

                Org.BouncyCastle.X509.X509Certificate x509Certificate = certificateGenerator.Generate(signatureFactory);
                // A fresh GUID string serves as the PKCS#12 password and is never returned, so a
                // file kept under a given filename is opened only by this method's reload below.
                string guid = Guid.NewGuid().ToString();
                Pkcs12Store pkcs12Store = new Pkcs12Store();
                X509CertificateEntry entry = new X509CertificateEntry(x509Certificate);
                pkcs12Store.SetCertificateEntry(friendlyName, entry);
                pkcs12Store.SetKeyEntry(friendlyName, new AsymmetricKeyEntry(subjectKeyPair.Private), new[] { entry });

                using (FileStream fileStream = fileInfo.Create())
                {
                    pkcs12Store.Save(fileStream, guid.ToCharArray(), SecureRandom.GetInstance("SHA256PRNG"));
                }

                // The same GUID opens the file just written; saving and this reload are its only
                // uses.
                return new X509Certificate2(fileInfo.FullName, guid,
                    X509KeyStorageFlags.Exportable | X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
            }
            finally
            {
                if (string.IsNullOrEmpty(filename))
                {
                    fileInfo.Delete();
                }
            }
        }

        /// <summary>
        ///     Get Certificate
        /// </summary>
        /// <param name="certificate">Certificate Object</param>
        /// <param name="password">Certificate Password</param>
        /// <returns>X509Certificate2 Object.</returns>
        public static X509Certificate2 GetCertificate(byte[] certificate, string password)
        {
            // Both arguments are required, but an empty password is allowed and passed through.
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));
            if (password == null)
                throw new ArgumentNullException(nameof(password));
            // Uses the same storage flags as the generators, so the key lands in the machine key
            // set and is persisted.
            return new X509Certificate2(certificate, password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
        }

        /// <summary>
        ///     Creates the request info file.
        /// </summary>
        /// <param name="requestFileInfoPath">The request file info path.</param>
        /// <param name="subject">The subject.</param>
        /// <param name="serverName">Name of the server.</param>
        /// <param name="ipv4">The ip v4.</param>
        /// <param name="ipv6">The ip v6.</param>
        private static void CreateRequestInfoFile(string requestFileInfoPath, string subject, string serverName, string ipv4, string[] ipv6)
        {
            // The false argument overwrites any existing file at the path instead of appending to
            // it.
            using (var file = new StreamWriter(requestFileInfoPath, false))
            {
                file.WriteLine("[NewRequest]");
                // The subject is written in quotes exactly as given.
                file.WriteLine(@"Subject=""{0}""", subject);
                file.WriteLine("Exportable=TRUE");
                // The request key length is fixed here, independent of the keySize the self-signed
                // methods take.
                file.WriteLine("KeyLength=2048");
                file.WriteLine("MachineKeySet=TRUE");
                file.WriteLine("KeySpec=1");
                file.WriteLine("KeyUsage = 0xA0");

                file.WriteLine("[EnhancedKeyUsageExtension] ");
                file.WriteLine("OID=1.3.6.1.5.5.7.3.1");

                file.WriteLine("[Extensions]");
                // The {text} form lets the _continue_ lines that follow supply the extension value
                // as text entries joined by &.
                file.WriteLine(@"2.5.29.17=""{text}""");
                file.WriteLine(@"_continue_=""DNS={0}&""", serverName);
                file.Write(@"_continue_=""ipaddress={0}", ipv4);
                foreach (string address in ipv6)
                {
                    file.Write("&ipaddress={0}", address);
                }
                // Closes the quote opened on the IPv4 line and ends that line; with an empty ipv6
                // array, only the IPv4 entry sits between the quotes.
                file.Write(@"""" + Environment.NewLine);
            }
        }
    }
}
