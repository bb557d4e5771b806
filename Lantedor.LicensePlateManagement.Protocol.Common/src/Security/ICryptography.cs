/*
 * Declares AES encryption and decryption between strings and bytes with a key and initialization
 * vector supplied by the caller, plus generation of a random vector. Every method follows the Try
 * pattern: it returns success as a bool and passes its result through an out parameter instead of
 * throwing.
 */
namespace Lantedor.LicensePlateManagement.Protocol.Common.Security
{
    /// <summary>
    /// Because this is symmetric encryption, TryDecryptMessage must get the same key and
    /// initialization vector that TryEncryptMessage used, or the original text will not come back.
    /// </summary>
    public interface ICryptography
    {
        /// <summary>
        ///     Decrypts a binary message using Aes.
        /// </summary>
        /// <param name="encryptedMessage">The message which has been encrypted by Aes.</param>
        /// <param name="key"></param>
        /// <param name="initializationVector"></param>
        /// <param name="decryptedMessage"></param>
        /// <returns>Whether the message was successfully decrypted.</returns>
        bool TryDecryptMessage(byte[] encryptedMessage, byte[] key, byte[] initializationVector,
            out string decryptedMessage);

        /// <summary>
        ///     Encrypts a message using Aes.
        /// </summary>
        /// <param name="message">The message which to encrypt.</param>
        /// <param name="key"></param>
        /// <param name="initializationVector"></param>
        /// <param name="encryptedMessage"></param>
        /// <returns>Whether the message was successfully encrypted.</returns>
        bool TryEncryptMessage(string message, byte[] key, byte[] initializationVector, out byte[] encryptedMessage);

        /// <summary>
        ///     Generates a random initialization vector
        /// </summary>
        /// <param name="initializationVector">Byte array that contains the initialization vector</param>
        /// <returns>Whether or not the initialization vector was successfully created.</returns>
        bool TryGetInitializationVector(out byte[] initializationVector);
    }
}
