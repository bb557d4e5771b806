/*
 * Declares generating a BouncyCastle asymmetric key pair, with public and private parts together.
 */
using Org.BouncyCastle.Crypto;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Factories
{
    public interface IKeyPairFactory
    {
        AsymmetricCipherKeyPair GenerateKeyPair();
    }
}
