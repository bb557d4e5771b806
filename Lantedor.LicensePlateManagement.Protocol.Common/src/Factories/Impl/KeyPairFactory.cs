/*
 * Wraps a BouncyCastle asymmetric key-pair generator. The constructor initializes it once with the
 * supplied random source and a strength of 2048, and each GenerateKeyPair call then draws a new
 * pair from that same configured generator.
 */
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Factories.Impl
{
    /// <summary>
    /// An implementation of the IKeyPairFactory interface.
    /// </summary>
    public class KeyPairFactory : IKeyPairFactory
    {
        private const int KeyStrength = 2048;

        private readonly IAsymmetricCipherKeyPairGenerator m_underlyingGenerator;

        /// <summary>
        /// Constructor.
        /// </summary>
        public KeyPairFactory(SecureRandom secureRandom, IAsymmetricCipherKeyPairGenerator asymmetricCipherKeyPairGenerator)
        {
            Guard.CheckForNullArgument(secureRandom, nameof(secureRandom));
            Guard.CheckForNullArgument(asymmetricCipherKeyPairGenerator, nameof(asymmetricCipherKeyPairGenerator));

            m_underlyingGenerator = asymmetricCipherKeyPairGenerator;
            var keyGenerationParameters = new KeyGenerationParameters(secureRandom, KeyStrength);
            // Init has to run before any GenerateKeyPair call, so it is done once here. Every
            // later call reuses the same initialized generator.
            m_underlyingGenerator.Init(keyGenerationParameters);
        }

        /// <summary>
        /// Generate a key pair.
        /// </summary>
        public AsymmetricCipherKeyPair GenerateKeyPair()
        {
            return m_underlyingGenerator.GenerateKeyPair();
        }
    }
}
