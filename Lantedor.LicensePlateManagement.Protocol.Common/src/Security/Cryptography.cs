using System;
using System.IO;
using System.Security.Authentication;
using System.Security.Cryptography;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Security
{
    /// <summary>
    /// Provides ability to encrypt and decrypt messages using <see cref="AesCryptoServiceProvider"/>.
    /// </summary>
    public class Cryptography : ICryptography
    {
        /// <summary>
        /// Try and decrypt the message.
        /// </summary>
        /// <param name="encryptedMessage">Message to decrypt</param>
        /// <param name="key">Key to use for the decryption</param>
        /// <param name="initializationVector">Initialization vector used by the encrypted message</param>
        /// <param name="decryptedMessage">Out variable to store the decrypted message if successful</param>
        /// <returns>True, if the message was decrypted to a non empty text. False otherwise</returns>
        public bool TryDecryptMessage(byte[] encryptedMessage, byte[] key, byte[] initializationVector, out string decryptedMessage)
        {
            Guard.CheckForNullOrEmptyArray(encryptedMessage, nameof(encryptedMessage));
            Guard.CheckForNullOrEmptyArray(key, nameof(key));
            Guard.CheckForNullOrEmptyArray(initializationVector, nameof(initializationVector));

            decryptedMessage = null;

            try
            {
                decryptedMessage = Decrypt(encryptedMessage, key, initializationVector);
                return !string.IsNullOrEmpty(decryptedMessage);
            }
            catch (CryptoException)
            {
                return false;
            }
        }

        /// <summary>
        /// Try and encrypt the given message.
        /// </summary>
        /// <param name="unencryptedMessage">Message to encrypt.</param>
        /// <param name="key">Key to use for the encryption.</param>
        /// <param name="initializationVector">Initialization vector to use for the encryption.</param>
        /// <param name="encryptedMessage">Out variable to store the resulting encrypted message if successful.</param>
        /// <returns>True, if the message was encrypted successfully. False otherwise.</returns>
        public bool TryEncryptMessage(string unencryptedMessage, byte[] key, byte[] initializationVector, out byte[] encryptedMessage)
        {
            Guard.CheckForEmptyString(unencryptedMessage, nameof(unencryptedMessage));
            Guard.CheckForNullOrEmptyArray(key, nameof(key));
            Guard.CheckForNullOrEmptyArray(initializationVector, nameof(initializationVector));

            encryptedMessage = null;

            try
            {
                encryptedMessage = Encrypt(unencryptedMessage, key, initializationVector);
                return encryptedMessage.Length > 0;
            }
            catch (CryptoException)
            {
                return false;
            }
        }

        /// <summary>
        /// Try and generate a random IV.
        /// </summary>
        /// <param name="initializationVector">Generated initialization vector.</param>
        /// <returns>True, if the initialization vector was generated. False otherwise.</returns>
        public bool TryGetInitializationVector(out byte[] initializationVector)
        {
            initializationVector = new byte[]{};

            try
            {
                using (var aesProvider = new AesCryptoServiceProvider{Padding = PaddingMode.None})
                {
                    initializationVector = aesProvider.IV;
                    return true;
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        private static string Decrypt(byte[] message, byte[] key, byte[] initializationVector)
        {
            string decryptedText;
            
            try
            {
                using (var aesProvider = new AesCryptoServiceProvider())
                using (var cryptoTransform = aesProvider.CreateDecryptor(key, initializationVector))
                using (var memoryStream = new MemoryStream(message))
                using (var cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Read))
                using (var streamReader = new StreamReader(cryptoStream))
                {
                    decryptedText = streamReader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                throw new CryptoException("Failed to decrypt message.", e);
            }

            return decryptedText;
        }

        private static byte[] Encrypt(string message, byte[] key, byte[] initializationVector)
        {
            byte[]  encryptedText;

            try
            {
                using (var aesProvider = new AesCryptoServiceProvider())
                using (var cryptoTransform = aesProvider.CreateEncryptor(key, initializationVector))
                using (var memoryStream = new MemoryStream())
                using (var cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write))
                {
                    using (var streamWriter = new StreamWriter(cryptoStream))
                    {
                        streamWriter.Write(message);
                    }

                    encryptedText = memoryStream.ToArray();
                }
            }
            catch (Exception e)
            {
                throw new CryptoException("Failed to encrypt message.", e);
            }

            return encryptedText;
        }
    }
}
