namespace Lantedor.LicensePlateManagement.Protocol.Common.Factories.Impl
{
    #region Usings

    using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Operators;
    using Org.BouncyCastle.Security;

    #endregion

    /// <summary>
    /// Provides methods to get signature factories.
    /// </summary>
    public class SignatureFactoryGenerator : ISignatureFactoryGenerator
    {
        #region Fields

        private const string SignatureAlgorithm = "SHA512WITHRSA";
        private readonly SecureRandom m_secureRandom;

        #endregion

        #region Constructor / Destructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SignatureFactoryGenerator"/> class.
        /// </summary>
        /// <param name="secureRandom">The secure random.</param>
        public SignatureFactoryGenerator(SecureRandom secureRandom)
        {
            Guard.CheckForNullArgument(secureRandom, nameof(secureRandom));

            m_secureRandom = secureRandom;
        }

        #endregion

        /// <summary>
        /// Creates a signature factory of ans1 that will encode the certificate required when using the SignCertificateType
        /// with the signature.
        /// </summary>
        /// <param name="privateKey">The private key used to create the signature.</param>
        /// <returns>The factory to use methods to create the signature.</returns>
        public ISignatureFactory CreateAns1SignatureFactory(AsymmetricKeyParameter privateKey)
        {
            Guard.CheckForNullArgument(privateKey, nameof(privateKey));

            return new Asn1SignatureFactory(SignatureAlgorithm, privateKey, m_secureRandom);
        }
    }
}
