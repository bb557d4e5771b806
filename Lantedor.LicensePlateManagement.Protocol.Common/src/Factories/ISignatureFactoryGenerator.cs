/*
 * Declares building a BouncyCastle ISignatureFactory from an asymmetric private key parameter.
 */
using Org.BouncyCastle.Crypto;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Factories
{
    public interface ISignatureFactoryGenerator
    {
        ISignatureFactory CreateAns1SignatureFactory(AsymmetricKeyParameter privateKey);
    }
}
