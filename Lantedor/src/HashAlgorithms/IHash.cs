using System.Security.Cryptography;

namespace Lantedor.HashAlgorithms
{
    /// <summary>
    /// Abstraction for hash algorithms that are not serialized.
    /// This is only meant to solve the issue where SHA256 is not CSP-capable in .Net 4.0 (it is capable in .Net 4.6)
    /// </summary>
    public interface IHash
    {
        /// <summary>
        /// Computes the hash from an array of bytes
        /// </summary>
        byte[] ComputeHash(byte[] bytes);

        /// <summary>
        /// Verifies the hash value
        /// </summary>
        bool VerifyHash(byte[] bytes, byte[] hashValue);
    }
}
