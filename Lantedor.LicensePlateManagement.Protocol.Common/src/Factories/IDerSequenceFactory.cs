/*
 * Declares a parameterless method that returns a BouncyCastle DerSequence.
 */
using Org.BouncyCastle.Asn1;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Factories
{
    public interface IDerSequenceFactory
    {
        DerSequence Create();
    }
}
