/*
 * Wraps an RSACryptoServiceProvider so callers can encrypt, decrypt, sign and verify while a
 * 3072-bit key pair may still be in creation on a thread-pool thread. There are two ways to build
 * a provider. One takes key-store parameters, and then InitializeProviderAsync opens or creates
 * the key and raises InitializeProviderCompleted. The other takes an XML public key and is usable
 * at once. Every operation first waits on a manual-reset event, which the background work sets on
 * success and on failure. The byte-array operations share one lock, so only one call uses the key
 * at a time, and the string overloads wrap them with UTF-8 and Base64 conversion.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using Lantedor.Communication.Diagnostics;

namespace Lantedor.Communication.Security.Cryptography
{
    /// <summary>
    /// This cryptographic service provider allows encrypting and decrypting datas using a public and private keys.
    /// </summary>
    public sealed class RsaEncryptionProvider : IDisposable
    {
        /// <summary>
        /// Key length in bits. With OAEP padding as used by Encrypt, a 3072-bit key is 384 bytes,
        /// and the SHA-1 based OAEP overhead of 42 bytes leaves at most 342 plaintext bytes per
        /// Encrypt call.
        /// </summary>
        private const int DefaultRsaKeySize = 3072;

        /// <summary>
        /// Hash name passed to both SignData and VerifyData, so signer and verifier always agree on
        /// a SHA-256 digest.
        /// </summary>
        private const string SignatureHashAlgorithm = "SHA256";

        private readonly object m_rsaReadinessSyncRoot = new object();

        /// <summary>
        /// Starts unsignaled and is never reset after being set, so after the first Set every wait
        /// returns immediately.
        /// </summary>
        private readonly ManualResetEvent m_rsaReadyEvent = new ManualResetEvent(false);

        private readonly CspParameters m_cspParameters;

        private readonly bool m_persist;

        /// <summary>
        /// Set by Dispose when it runs before background key creation has finished; the worker
        /// checks it only after the RSA object has been constructed.
        /// </summary>
        private bool m_cancelRsaCreationTask;

        /// <summary>
        /// XML form of the public key with no private parameters, either exported by
        /// ToXmlString(false) or passed to the public-key constructor.
        /// </summary>
        private string m_publicKey;

        private RSACryptoServiceProvider m_rsa;
        public bool Disposed { get; private set; }

        /// <summary>
        /// Gets the public key encapsulated by the provider.
        /// </summary>
        public string PublicKey
        {
            get
            {
                // Blocks until initialization ends, so reading this right after
                // InitializeProviderAsync waits for the key to be created.
                WaitUntilRsaIsInitialized();
                return m_publicKey;
            }
        }

        /// <summary>
        /// Notifies caller if the provider finished building the security key.
        /// </summary>
        public event EventHandler<ProviderInitializationEventArgs> InitializeProviderCompleted;

        /// <summary>
        /// Initializes a new instance of the <see cref="RsaEncryptionProvider" /> class.
        /// </summary>
        /// <param name="cspParameters">Parameters for the cryptographic service provider</param>
        /// <param name="persist">Specifies if key security will be persisted in the key store</param>
        /// <exception cref="System.ArgumentNullException">cspParameters</exception>
        public RsaEncryptionProvider(CspParameters cspParameters, bool persist)
        {
            if (cspParameters == null)
            {
                throw new ArgumentNullException("cspParameters", @"The parameters of the cryptographic service provider must be specified.");
            }

            m_cancelRsaCreationTask = false;
            // Keeps every operation blocked until InitializeProviderAsync has completed.
            m_rsaReadyEvent.Reset();

            m_cspParameters = cspParameters;
            m_persist = persist;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RsaEncryptionProvider" /> class.
        /// </summary>
        /// <param name="publicKey">The public key.</param>
        public RsaEncryptionProvider(string publicKey)
        {
            // Build a RSA provider with only the public key
            m_rsa = new RSACryptoServiceProvider(DefaultRsaKeySize) {PersistKeyInCsp = false};
            // Signaled immediately because no background work runs for a public-key-only instance;
            // such an instance can encrypt and verify but has no private key for Decrypt or
            // SignData.
            m_rsaReadyEvent.Set();
            m_publicKey = publicKey;
            // Loads the supplied XML key into the provider; because PersistKeyInCsp is false,
            // nothing is kept in a key store.
            m_rsa.FromXmlString(m_publicKey);
        }

        /// <summary>
        ///     Disposes all resources handled by the provider.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Managed cleanup has already run, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        ~RsaEncryptionProvider()
        {
            // From the finalizer, only the cancel flag and Disposed are touched; the event and RSA
            // object are left alone because they may already be finalized.
            Dispose(false);
        }

        private void Dispose(bool isDisposing)
        {
            // Prevent to enter multiple times
            if (Disposed)
            {
                return;
            }

            // First of all, avoid RSA creation if it is initializing
            if (!m_rsaReadyEvent.WaitOne(0))
            {
                // WaitOne(0) tests the event without blocking. An unsignaled event means key
                // creation is still running, so the worker is told to skip exporting the key and
                // raising its completion event.
                m_cancelRsaCreationTask = true;
            }

            if (isDisposing)
            {
                // After Close, any further wait on the event throws ObjectDisposedException, so
                // operations on a disposed instance fail instead of blocking.
                m_rsaReadyEvent.Close();
                // Free any other managed objects here. 
                if (m_rsa != null)
                {
                    // Releases the RSA object's resources; when PersistKeyInCsp is true, the key
                    // itself stays in its container.
                    m_rsa.Clear();
                }
            }

            Disposed = true;
        }

        /// <summary>
        /// Decrypts the specific data with the private key of the AsymmetricAlgorithm object.
        /// </summary>
        public byte[] Decrypt(byte[] encrypted)
        {
            lock (m_rsaReadinessSyncRoot)
            {
                WaitUntilRsaIsInitialized();
                // The true argument selects OAEP padding, so the input must have been encrypted
                // with OAEP, as Encrypt does.
                return m_rsa.Decrypt(encrypted, true);
            }
        }

        /// <summary>
        /// Decrypts the specific data with the private key of the AsymmetricAlgorithm object.
        /// </summary>
        /// <param name="encrypted">The data to decrypt, like session keys, credentials, etc, expressed as Base 64.</param>
        /// <returns>Returns the decrypted string of the specified data.</returns>
        public string Decrypt(string encrypted)
        {
            // The input must be valid Base64, such as the output of Encrypt(string); otherwise
            // Convert throws FormatException.
            var dataToDecrypt = Convert.FromBase64String(encrypted);

            var decrypted = Decrypt(dataToDecrypt);

            return Encoding.UTF8.GetString(decrypted);
        }

        /// <summary>
        /// Encrypts the specific data with the public key of the AsymmetricAlgorithm object.
        /// </summary>
        /// <param name="dataToEncrypt">The data to encrypt as byte array.</param>
        /// <returns>The encrypted data as byte array.</returns>
        public byte[] Encrypt(byte[] dataToEncrypt)
        {
            // Uses the same lock as Decrypt, SignData and VerifyData, so calls on one instance run
            // one at a time.
            lock (m_rsaReadinessSyncRoot)
            {
                WaitUntilRsaIsInitialized();
                return m_rsa.Encrypt(dataToEncrypt, true);
            }
        }

        /// <summary>
        /// Encrypts the specific data with the public key of the AsymmetricAlgorithm object.
        /// </summary>
        /// <param name="dataToEncrypt">The data to encrypt.</param>
        /// <returns>The encrypted data, expressed as Base 64.</returns>
        public string Encrypt(string dataToEncrypt)
        {
            var bytesToEncrypt = Encoding.UTF8.GetBytes(dataToEncrypt);
            var encryptedData = Encrypt(bytesToEncrypt);
            // Example: Encrypt("hi") encrypts 2 UTF-8 bytes into a 384-byte ciphertext, which
            // comes back as 512 Base64 characters.
            return Convert.ToBase64String(encryptedData);
        }

        /// <summary>
        /// Initialize the encryption security provider asynchronously.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">The cryptographic service provider has already been instanciated.</exception>
        public void InitializeProviderAsync()
        {
            // Check the cryptographic service provider
            if (m_rsa != null)
            {
                // A public-key instance already has m_rsa set, so it cannot be started this way.
                throw new InvalidOperationException(@"The cryptographic service provider has already been instanciated.");
            }

            // Build a RSA encryption provider
            ThreadPool.QueueUserWorkItem(obj => 
            {
                ProviderInitializationEventArgs initializationState;
                try
                {
                    WcfSecurityLogManager.TraceInformation("Starting Rsa keys creation. KeyContainer: " + m_cspParameters.KeyContainerName);
                    // With these parameters the provider opens the named container, or creates a
                    // new key in it. PersistKeyInCsp decides whether the key stays in the
                    // container or is removed when the object is disposed.
                    m_rsa = new RSACryptoServiceProvider(DefaultRsaKeySize, m_cspParameters) { PersistKeyInCsp = m_persist };
                    if (m_cancelRsaCreationTask)
                    {
                        // Returning inside try still runs finally, so waiters are released, but no
                        // completion event is raised after cancellation.
                        m_rsa.Clear();
                        return;
                    }
                    // Export the public key
                    m_publicKey = m_rsa.ToXmlString(false);
                    WcfSecurityLogManager.TraceInformation("End of Rsa keys creation. KeyContainer: " + m_cspParameters.KeyContainerName);
                    initializationState = ProviderInitializationEventArgs.BuildSucceededInitialization();
                }
                catch (Exception exception)
                {
                    // Any failure, including key-store access errors, goes to listeners instead of
                    // escaping the thread-pool thread, where an unhandled exception would end the
                    // process.
                    initializationState = ProviderInitializationEventArgs.BuildFailedInitialization(exception);
                }
                finally
                {
                    // Set on every path out of the try block, so waiting callers are released
                    // whether creation succeeded or failed.
                    try
                    {
                        m_rsaReadyEvent.Set();
                    }
                    catch (ObjectDisposedException)
                    {
                        // The provider was disposed meanwhile; nobody can wait on the event.
                    }
                }

                // Notify caller that the provider is back to life
                RaiseInitializationCompleted(initializationState);
            }, null);
        }

        /// <summary>
        /// Signs the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>The signature.</returns>
        public byte[] SignData(byte[] data)
        {
            lock (m_rsaReadinessSyncRoot)
            {
                WaitUntilRsaIsInitialized();
                // Hashes the data with SHA-256 and signs the hash with the private key, so a
                // key-pair instance is required.
                return m_rsa.SignData(data, SignatureHashAlgorithm);
            }
        }

        /// <summary>
        /// Verifies the data using the specified message and signed message using the specified hash algorithm.
        /// </summary>
        /// <param name="data">Message being verified.</param>
        /// <param name="signature">Signed data.</param>
        /// <returns>Whether the signature is valid.</returns>
        public bool VerifyData(byte[] data, byte[] signature)
        {
            lock (m_rsaReadinessSyncRoot)
            {
                WaitUntilRsaIsInitialized();
                // Returns false rather than throwing when the signature does not match the data.
                return m_rsa.VerifyData(data, SignatureHashAlgorithm, signature);
            }
        }

        // Notifies caller that the provider finished building the security key
        private void RaiseInitializationCompleted(ProviderInitializationEventArgs e)
        {
            // Copying the delegate first avoids a race where the last handler unsubscribes between
            // the null check and the call.
            var handler = InitializeProviderCompleted;
            if (handler != null)
            {
                // Runs on the thread-pool thread that built the key, not on the thread that called
                // InitializeProviderAsync.
                handler(this, e);
            }
        }

        private void WaitUntilRsaIsInitialized()
        {
            // Waits with no timeout, so a key-store instance needs InitializeProviderAsync to have
            // been started, otherwise callers wait without end.
            m_rsaReadyEvent.WaitOne();
        }
    }
}
