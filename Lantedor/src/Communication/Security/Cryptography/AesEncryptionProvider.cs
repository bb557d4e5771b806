using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Lantedor.Communication.Security.Cryptography
{
    public sealed class AesEncryptionProvider : IDisposable
    {
        private const int PasswordIterations = 50;
        private ICryptoTransform m_aesDecryptor;
        private ICryptoTransform m_aesEncryptor;
        private bool m_disposed;
        private readonly byte[] m_keyPhrase;

        /// <summary>
        /// Indicates if the Ressource provider has been disposed.
        /// </summary>
        public bool Disposed
        {
            get { return m_disposed; }
        }

        /// <summary>
        /// Initialization Key phrase Password. 
        /// </summary>
        public byte[] KeyPhrase
        {
            get { return m_keyPhrase; }
        }

        /// <summary>
        /// Initialization salt bytes. 
        /// </summary>
        public byte[] SaltBytes
        {
            get { return m_saltBytes; }
        }

        /// <summary>
        /// Initilization Vector bytes.
        /// </summary>
        public byte[] VectorPhrase
        {
            get { return m_vectorPhrase; }
        }

        private readonly byte[] m_saltBytes;
        private readonly byte[] m_vectorPhrase;
     
        public AesEncryptionProvider()
        {
            m_saltBytes = CreateRandomSalt(8);
            m_keyPhrase = CreateRandomSalt(15);
            m_vectorPhrase = CreateRandomSalt(10);
            Initialize();
        }

        public AesEncryptionProvider(byte[] salt, byte[] key, byte[] vector)
        {
            if (salt == null)
            {
                throw new ArgumentNullException("salt");
            }

            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            if (vector == null)
            {
                throw new ArgumentNullException("vector");
            }

            m_saltBytes = salt;
            m_keyPhrase = key;
            m_vectorPhrase = vector;
            Initialize();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~AesEncryptionProvider()
        {
            Dispose(false);
        }

        private void Dispose(bool isDisposing)
        {
            if (!m_disposed)
            {
                if (isDisposing)
                {
                    if (m_aesEncryptor != null)
                    {
                        m_aesEncryptor.Dispose();
                        m_aesEncryptor = null;
                    }

                    if (m_aesDecryptor != null)
                    {
                        m_aesDecryptor.Dispose();
                        m_aesDecryptor = null;
                    }
                }
                m_disposed = true;
            }
        }

        /// <summary>
        /// Build a random array of bytes of specified length
        /// </summary>
        /// <param name="length">Number of bytes</param>
        /// <returns>Random byte array</returns>
        public static byte[] CreateRandomSalt(int length)
        {
            var salt = length >= 1 ? new byte[length] : new byte[1];
            var rng = new RNGCryptoServiceProvider();
            rng.GetBytes(salt);
            return salt;
        }

        public byte[] DecryptData(byte[] dataToDecrypt)
        {
            if (dataToDecrypt == null)
            {
                throw new ArgumentNullException("dataToDecrypt");
            }

            lock (m_aesDecryptor)
            {
                using (var memoryStream = new MemoryStream(dataToDecrypt))
                {
                    using (var cryptoStream = new CryptoStream(memoryStream, m_aesDecryptor, CryptoStreamMode.Read))
                    {
                        using (var resultStream = new MemoryStream())
                        {
                            cryptoStream.CopyTo(resultStream);
                            return resultStream.ToArray();
                        }
                    }
                }
            }
        }

        public string DecryptString(string dataToDecrypt)
        {
            if (dataToDecrypt == null)
            {
                throw new ArgumentNullException("dataToDecrypt");
            }

            if (string.IsNullOrEmpty(dataToDecrypt))
            {
                return string.Empty;
            }
            var dataBytes = Convert.FromBase64String(dataToDecrypt);
            return Encoding.UTF8.GetString(DecryptData(dataBytes));
        }

        public byte[] EncryptData(byte[] dataToEncrypt)
        {
            if (dataToEncrypt == null)
            {
                throw new ArgumentNullException("dataToEncrypt");
            }
            lock (m_aesEncryptor)
            {
                var memoryStream = new MemoryStream();
                using (var encryptor = new CryptoStream(memoryStream, m_aesEncryptor, CryptoStreamMode.Write))
                {
                    encryptor.Write(dataToEncrypt, 0, dataToEncrypt.Length);
                    encryptor.FlushFinalBlock();
                    return memoryStream.ToArray();
                }
            }
        }

        public string EncryptString(string dataToEncrypt)
        {
            if (dataToEncrypt == null)
            {
                throw new ArgumentNullException("dataToEncrypt");
            }

            if (string.IsNullOrEmpty(dataToEncrypt))
            {
                return string.Empty;
            }
            var dataBytes = Encoding.UTF8.GetBytes(dataToEncrypt);
            return Convert.ToBase64String(EncryptData(dataBytes));
        }

        private void Initialize()
        {
            var rijndaelCipher = new RijndaelManaged
            {
                Mode = CipherMode.CBC,
                KeySize = 256,
                BlockSize = 256
            };
            var rfc2898DeriveBytes = new Rfc2898DeriveBytes(m_keyPhrase, m_saltBytes, PasswordIterations);
            byte[] key = rfc2898DeriveBytes.GetBytes(rijndaelCipher.KeySize / 8);
            rfc2898DeriveBytes = new Rfc2898DeriveBytes(m_vectorPhrase, m_saltBytes, PasswordIterations);
            byte[] vector = rfc2898DeriveBytes.GetBytes(rijndaelCipher.BlockSize / 8);
            m_aesEncryptor = rijndaelCipher.CreateEncryptor(key, vector);
            m_aesDecryptor = rijndaelCipher.CreateDecryptor(key, vector);
        }
    }
}
