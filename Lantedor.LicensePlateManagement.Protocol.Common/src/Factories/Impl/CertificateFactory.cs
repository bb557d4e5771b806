using System;
using System.Security.Cryptography.X509Certificates;
using Lantedor.LicensePlateManagement.Protocol.Common.Extensions;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using DotNetUtilities = Org.BouncyCastle.Security.DotNetUtilities;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Factories.Impl
{
    /// <summary>
    /// Implementation of the ICertificateFactory.
    /// </summary>
    public class CertificateFactory : ICertificateFactory
    {
        private const int MaxRetries = 5;
        private readonly ICertificateGeneratorFactory m_certificateGeneratorFactory;
        private readonly Org.BouncyCastle.Asn1.DerSequence m_derSequence;
        private readonly IKeyPairFactory m_keyPairFactory;
        private readonly ISignatureFactoryGenerator m_signatureFactoryGenerator;

        /// <summary>
        /// The certificate validity date inclusive lower bound.
        /// </summary>
        public DateTime ValidFrom { get; set; }

        /// <summary>
        /// The certificate validity date inclusive upper bound.
        /// </summary>
        public DateTime ValidTo { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="certificateGeneratorFactory">An instance of ICertificateGeneratorFactory.</param>
        /// <param name="derSequenceFactory">An instance of IDerSequenceFactory.</param>
        /// <param name="keyPairFactory">An instance of IKeyPairFactory.</param>
        /// <param name="signatureFactoryGenerator">An instance of ISignatureFactoryGenerator.</param>
        public CertificateFactory(ICertificateGeneratorFactory certificateGeneratorFactory, IDerSequenceFactory derSequenceFactory, IKeyPairFactory keyPairFactory, ISignatureFactoryGenerator signatureFactoryGenerator)
        {
            Guard.CheckForNullArgument(certificateGeneratorFactory, nameof(certificateGeneratorFactory));
            Guard.CheckForNullArgument(derSequenceFactory, nameof(derSequenceFactory));
            Guard.CheckForNullArgument(keyPairFactory, nameof(keyPairFactory));
            Guard.CheckForNullArgument(signatureFactoryGenerator, nameof(signatureFactoryGenerator));

            m_certificateGeneratorFactory = certificateGeneratorFactory;
            m_keyPairFactory = keyPairFactory;
            m_signatureFactoryGenerator = signatureFactoryGenerator;

            m_derSequence = derSequenceFactory.Create();

            ValidFrom = DateTime.UtcNow;
            ValidTo = ValidFrom.AddYears(5).ToUniversalTime();
        }

        /// <summary>
        /// Create a strong signed certificate for the subject name.
        /// </summary>
        /// <param name="subjectName">Subject name to create the certificate for.</param>
        /// <returns>The certificate.</returns>
        /// <exception cref="ArgumentException">When the subjectName is null or empty</exception>
        /// <exception cref="Exception">When an error occurs while trying to create the certificate.</exception>
        public X509Certificate2 Create(string subjectName)
        {
            Guard.CheckForEmptyString(subjectName, nameof(subjectName));

            return CreateCertificate(subjectName);
        }

        /// <summary>
        /// Creates a certificate.
        /// </summary>
        /// <param name="subjectName">Subject name to create the certificate for.</param>
        /// <param name="creationCount">The number of creation attempts.</param>
        /// <returns>The certificate.</returns>
        private X509Certificate2 CreateCertificate(string subjectName, int creationCount = 0)
        {
            try
            {
                return CreateSelfSignedCertificate(subjectName);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                if(creationCount < MaxRetries)
                {
                    return CreateCertificate(subjectName, creationCount + 1);
                }
                else
                {
                    throw;
                }
            }
            
        }

        /// <summary>
        /// Creates a self signed certificate.
        /// </summary>
        /// <param name="subjectName">Subject name to create the certificate for.</param>
        /// <returns>The certificate.</returns>
        private X509Certificate2 CreateSelfSignedCertificate(string subjectName)
        {
            AsymmetricCipherKeyPair keyPair = m_keyPairFactory.GenerateKeyPair();

            var certificateGenerator = m_certificateGeneratorFactory.Create(subjectName, ValidFrom, ValidTo);

            //The certificate is self signed, hence the issuer private key is the same as the cert private key.
            ISignatureFactory signatureFactory = m_signatureFactoryGenerator.CreateAns1SignatureFactory(keyPair.Private);

            var extendedKeyUsage = new ExtendedKeyUsage(Org.BouncyCastle.Asn1.X509.KeyPurposeID.IdKPClientAuth, Org.BouncyCastle.Asn1.X509.KeyPurposeID.IdKPServerAuth);
            certificateGenerator.AddExtension(X509Extensions.ExtendedKeyUsage, true, extendedKeyUsage);

            certificateGenerator.SetPublicKey(keyPair.Public);

            certificateGenerator.AddExtension(X509Extensions.SubjectAlternativeName, false, m_derSequence);

            Org.BouncyCastle.X509.X509Certificate bcCert = certificateGenerator.Generate(signatureFactory);
            System.Security.Cryptography.AsymmetricAlgorithm asymmetricKey = keyPair.Private.ToDotNetPrivateKey();
            var certificate = new X509Certificate2(DotNetUtilities.ToX509Certificate(bcCert))
            {
                PrivateKey = asymmetricKey,
                FriendlyName = subjectName
            };

            return certificate;
        }
    }
}
