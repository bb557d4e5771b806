namespace Lantedor.LicensePlateManagement.Protocol.Common.Certificates
{
    #region Usings

    using Lantedor.LicensePlateManagement.Protocol.Common.Factories.Impl;
    using Lantedor.LicensePlateManagement.Protocol.Common.Wrappers;
    using Org.BouncyCastle.Crypto.Generators;
    using Org.BouncyCastle.Crypto.Prng;
    using Org.BouncyCastle.Security;

    #endregion

    /// <summary>
    /// Generates the certificate factory and the certificate manager.
    /// </summary>
    public class CertificateBootstrapper
    {
        /// <summary>
        /// Gets the certificate factory.
        /// </summary>
        /// <value>
        /// The certificate factory.
        /// </value>
        public CertificateFactory CertificateFactory { get; }

        /// <summary>
        /// Gets the certificate manager.
        /// </summary>
        /// <value>
        /// The certificate manager.
        /// </value>
        public CertificateManager CertificateManager { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CertificateBootstrapper"/> class.
        /// </summary>
        public CertificateBootstrapper()
        {
            var random = new SecureRandom(new CryptoApiRandomGenerator());
            var certificateGeneratorFactory = new CertificateGeneratorFactory(random);
            var dnsWrapper = new DnsWrapper();
            var derSequenceFactory = new DerSequenceFactory(dnsWrapper);
            var keyPairFactory = new KeyPairFactory(random, new RsaKeyPairGenerator());
            var signatureFactoryGenerator = new SignatureFactoryGenerator(random);

            CertificateFactory = new CertificateFactory(certificateGeneratorFactory, derSequenceFactory, keyPairFactory, signatureFactoryGenerator);

            CertificateManager = new CertificateManager();
        }
    }
}
