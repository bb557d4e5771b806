using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Lantedor.Utils;

namespace Lantedor.Security.Cryptography
{
    /// <summary>
    ///     Class that allows to encrypt and decrypt values using the Rijndael algorithm.
    /// </summary>
    public sealed class RijndaelEncryption
    {
        /// <summary>
        ///     Class that allows to serialize the encryption parameters using System.Xml.Serialization.
        /// </summary>
        [XmlRoot("RijndaelEncryptionParameters")]
        public class RijndaelEncryptionParameters
        {
            /// <summary>
            ///     The actual key used to encrypt or decrypt the data.
            /// </summary>
            [XmlElement("key")]
            public string Key { get; set; }

            /// <summary>
            ///     The random block of data to make the encryption harder.
            /// </summary>
            [XmlElement("initVector")]
            public string InitVector { get; set; }
        }

        /// <summary>
        ///     The Rijndael key to encrypt or decrypt the data.
        /// </summary>
        private byte[] m_keyCrypto;

        /// <summary>
        ///     A random data to make the encryption harder.
        /// </summary>
        private byte[] m_initVector;

        /// <summary>
        ///     Key size used for both the encryption and decryption processes.
        /// </summary>
        private int m_keySize;

        /// <summary>
        ///     Gets a byte array that represents the encryption key.
        /// </summary>
        public byte[] Key => m_keyCrypto;

        /// <summary>
        ///     Gets a byte array that represents the initialization vector.
        /// </summary>
        public byte[] Vector => m_initVector;

        /// <summary>
        ///     Gets the length in bits of the key.
        /// </summary>
        public int KeySize => m_keySize;

        /// <summary>
        ///     Initializes a new instance of the RijndaelEncryption by using the following defaults keySize = 256.
        /// </summary>
        /// <param name="key_val">Random key.</param>
        /// <param name="iv_val">Random initialization vector.</param>
        public RijndaelEncryption(string key_val, string iv_val)
        {
            m_keyCrypto = Convert.FromBase64String(key_val);
            m_initVector = Convert.FromBase64String(iv_val);
            m_keySize = 256;
        }

        /// <summary>
        ///     Initializes a new instance of the RijndaelEncryption class.
        /// </summary>
        /// <param name="key_val">Random key.</param>
        /// <param name="iv_val">Random initialization vector.</param>
        /// <param name="nKeySize_val">Key size, it could be 128, 192 or 256.</param>
        public RijndaelEncryption(string key_val, string iv_val, int nKeySize_val)
        {
            m_keyCrypto = Convert.FromBase64String(key_val);
            m_initVector = Convert.FromBase64String(iv_val);
            m_keySize = nKeySize_val;
        }

        /// <summary>
        ///     Encrypt the string and return a non-sensitive string that represent the string encrypt.
        /// </summary>
        /// <param name="s">Value to encrypt.</param>
        /// <return>Non-sensitive string that represent the value encrypted.</return>
        public string Encrypt(string s)
        {
            using (var rijndael = new RijndaelManaged())
            {
                if (rijndael.ValidKeySize(m_keySize))
                {
                    rijndael.KeySize = m_keySize;
                }
                else
                {
                    rijndael.KeySize = 256; // Fall back to 256 bits if the key size is not valid.
                }

                rijndael.BlockSize = 128; // BlockSize for Rijndael is always 128 bits.

                using (ICryptoTransform encryptor = rijndael.CreateEncryptor(m_keyCrypto, m_initVector))
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                        using (var streamWriter = new StreamWriter(cryptoStream))
                        {
                            // Write all data to the stream.
                            streamWriter.Write(s);
                            streamWriter.Flush();
                            cryptoStream.FlushFinalBlock();

                            return memoryStream.GetBuffer().ToHexString(0, (int) memoryStream.Length, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        ///     Decrypt the string and return the value encrypt in clear text.
        /// </summary>
        /// <param name="s">Value to Decrypt.</param>
        /// <returns>Value encrypted in clear text.</returns>
        public string Decrypt(string s)
        {
            if (s.Length < 2)
            {
                return "";
            }

            using (var rijndael = new RijndaelManaged())
            {
                if (rijndael.ValidKeySize(m_keySize))
                {
                    rijndael.KeySize = m_keySize;
                }
                else
                {
                    rijndael.KeySize = 256; // Fall back to 256 bits if the key size is not valid.
                }

                rijndael.BlockSize = 128; // BlockSize for Rijndael is always 128 bits.

                using (ICryptoTransform decryptor = rijndael.CreateDecryptor(m_keyCrypto, m_initVector))
                {
                    using (var memoryStream = new MemoryStream(s.FromHexString()))
                    {
                        using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        using (var streamReader = new StreamReader(cryptoStream))
                            return streamReader.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        ///     Encrypt a byte array.
        /// </summary>
        /// <param name="a">The array to encrypt.</param>
        /// <returns>The encrypted byte array.</returns>
        public byte[] Encrypt(byte[] a)
        {
            return Encrypt(a, a.Length);
        }

        /// <summary>
        ///     Encrypt a byte array.
        /// </summary>
        /// <param name="a">The array to encrypt.</param>
        /// <param name="length">The length of the array to encrypt.</param>
        /// <returns>The encrypted byte array.</returns>
        public byte[] Encrypt(byte[] a, int length)
        {
            using (var rijndael = new RijndaelManaged())
            {
                if (rijndael.ValidKeySize(m_keySize))
                {
                    rijndael.KeySize = m_keySize;
                }
                else
                {
                    rijndael.KeySize = 256; // Fall back to 256 bits if the key size is not valid.
                }

                rijndael.BlockSize = 128; // BlockSize for Rijndael is always 128 bits.

                using (ICryptoTransform encryptor = rijndael.CreateEncryptor(m_keyCrypto, m_initVector))
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                        {
                            // Write all data to the stream.
                            cryptoStream.Write(a, 0, length);
                            cryptoStream.FlushFinalBlock();

                            return memoryStream.ToArray();
                        }
                    }
                }
            }
        }

        /// <summary>
        ///     Decrypts an array of data.
        /// </summary>
        /// <param name="a">The array of data to decrypt.</param>
        /// <returns>The decrypted array of data.</returns>
        public byte[] Decrypt(byte[] a)
        {
            return Decrypt(a, a.Length);
        }

        /// <summary>
        ///     Decrypts an array of data.
        /// </summary>
        /// <param name="data">The array of data to decrypt.</param>
        /// <param name="length">The length of the array of data.</param>
        /// <returns>The decrypted array of data.</returns>
        public byte[] Decrypt(byte[] data, int length)
        {
            return Decrypt(data, length, m_keyCrypto, m_initVector);
        }

        /// <summary>
        ///     Decrypts an array of data.
        /// </summary>
        /// <param name="a">The array of data to decrypt.</param>
        /// <param name="length">The length of the array of data.</param>
        /// <param name="key">The decryption key.</param>
        /// <param name="vector">The initialization vector.</param>
        /// <returns>The decrypted array of data.</returns>
        public byte[] Decrypt(byte[] a, int length, byte[] key, byte[] vector)
        {
            using (var rijndael = new RijndaelManaged())
            {
                rijndael.BlockSize = 128; // BlockSize for Rijndael is always 128 bits.
                rijndael.KeySize = 256; // Use the 256 bits key size. 
                using (ICryptoTransform decryptor = rijndael.CreateDecryptor(key, vector))
                {
                    using (var memoryStream = new MemoryStream(a, 0, length))
                    {
                        using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        {
                            var result = new byte[length];
                            int readLength = 0;
                            int bytesRead;
                            while (readLength < length &&
                                   (bytesRead = cryptoStream.Read(result, readLength, length - readLength)) > 0)
                            {
                                readLength += bytesRead;
                            }
                            Array.Resize(ref result, readLength);
                            return result;
                        }
                    }
                }
            }
        }
    }
}
