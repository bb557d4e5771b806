/*
 * Keeps one lazily created factory per application domain, and that factory holds at most one
 * client and one server RSA provider, each tied to its own machine-level key container. A Request
 * call returns the live provider if there is one. Otherwise it builds a new provider and either
 * waits up to 60 seconds for the key, turning a failure into an exception, or starts creation in
 * the background and returns at once. In the background case the outcome comes later through
 * ClientInitializationCompleted or ServerInitializationCompleted. Separate locks serialize the
 * client and server paths, unloading the domain disposes both providers, and the server container
 * carries access rules for service accounts.
 */
using System;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;

namespace Lantedor.Communication.Security.Cryptography
{
    /// <summary>
    /// This class helps us to build either client or server encryption providers.
    /// </summary>
    public sealed class RsaProviderFactory
    {
        /// <summary>
        /// Both keys persist in the machine store, so every process on the computer that opens
        /// these container names shares the same client or server key pair.
        /// </summary>
        private const string ClientKeyContainer = "LantedorRsaContainerForWcfClient";
        private const string ServerKeyContainer = "LantedorRsaContainerForWcfServer";
        private static readonly object ClientProviderSyncRoot = new object(); // Sync object for client provider
        private static readonly object InstanceSyncRoot = new object(); // Sync object for singleton instance
        private static readonly object ServerProviderSyncRoot = new object(); // Sync object for server provider
        /// <summary>
        /// Created on first access to Instance and kept for the lifetime of the domain.
        /// </summary>
        private static RsaProviderFactory s_instance;
        private RsaEncryptionProvider m_clientRsaProvider;
        /// <summary>
        /// Outcome last reported by an asynchronous client build; it is replayed to listeners when
        /// an existing provider makes a new build unnecessary.
        /// </summary>
        private ProviderInitializationEventArgs m_lastClientInitializationEventArgs;
        private ProviderInitializationEventArgs m_lastServerInitializationEventArgs;
        private RsaEncryptionProvider m_serverRsaProvider;

        private RsaProviderFactory()
        {
            // Subscribing here ties disposal of both providers to domain unload, so their native
            // resources are released even if neither Dispose method is called.
            AppDomain.CurrentDomain.DomainUnload += OnCurrentDomainUnloaded;
        }

        /// <summary>
        /// Gets the single instance of the provider factory.
        /// </summary>
        public static RsaProviderFactory Instance
        {
            get
            {
                // The lock ensures only one factory is created; two threads racing here could
                // otherwise each build a factory and register two unload handlers.
                lock (InstanceSyncRoot)
                {
                    if (s_instance == null)
                    {
                        s_instance = new RsaProviderFactory();
                    }
                }

                return s_instance;
            }
        }

        /// <summary>
        /// Raised when the client RSA security provider is initialized.
        /// </summary>
        public event EventHandler<ProviderInitializationEventArgs> ClientInitializationCompleted;

        /// <summary>
        /// Raised when the server RSA security provider is initialized.
        /// </summary>
        public event EventHandler<ProviderInitializationEventArgs> ServerInitializationCompleted;

        /// <summary>
        /// Disposes the client encryption provider.
        /// </summary>
        public void DisposeClientEncryptionProvider()
        {
            lock (ClientProviderSyncRoot)
            {
                // A null or already disposed provider is ignored. The field keeps the disposed
                // instance, which the next Request call detects through Disposed and replaces.
                DisposeEncryptionProvider(m_clientRsaProvider);
            }
        }

        /// <summary>
        /// Disposes the server encryption provider.
        /// </summary>
        public void DisposeServerEncryptionProvider()
        {
            lock (ServerProviderSyncRoot)
            {
                // Same rules as the client version, applied to the server provider.
                DisposeEncryptionProvider(m_serverRsaProvider);
            }
        }

        private void OnClientRsaProviderInitializationCompleted(object sender, ProviderInitializationEventArgs e)
        {
            // Remove event registration
            if (m_clientRsaProvider != null)
            {
                // Detaching before anything else makes this handler run once per asynchronous
                // build.
                m_clientRsaProvider.InitializeProviderCompleted -= OnClientRsaProviderInitializationCompleted;
            }

            // Save the last client initialization result.
            m_lastClientInitializationEventArgs = e;

            // Raise initialization complete event
            RaiseClientInitializationCompleted(e);
        }

        private void OnCurrentDomainUnloaded(object sender, EventArgs e)
        {
            // Either provider may never have been requested. Calling Dispose on one that is
            // already disposed returns at once because of its Disposed check.
            if (m_serverRsaProvider != null)
            {
                m_serverRsaProvider.Dispose();
            }

            if (m_clientRsaProvider != null)
            {
                m_clientRsaProvider.Dispose();
            }
        }

        private void OnServerRsaProviderInitializationCompleted(object sender, ProviderInitializationEventArgs e)
        {
            // Remove event registration
            if (m_serverRsaProvider != null)
            {
                m_serverRsaProvider.InitializeProviderCompleted -= OnServerRsaProviderInitializationCompleted;
            }

            // Save the last server initialization result.
            m_lastServerInitializationEventArgs = e;

            // Raise initialization complete event
            RaiseServerInitializationCompleted(e);
        }

        /// <summary>
        ///     Requests the dispatcher provider.
        /// </summary>
        /// <param name="waitForPublicKey">
        /// Defines whether we should wait until the security key has been fully initialize to returns
        /// the provider
        /// </param>
        /// <returns>The RSA encryption security provider associated with the client dispatcher role.</returns>
        public RsaEncryptionProvider RequestClientEncryptionProvider(bool waitForPublicKey)
        {
            lock (ClientProviderSyncRoot)
            {
                // Upper bound for the synchronous path. Creating a 3072-bit key can take several
                // seconds, and exceeding this bound surfaces as a TimeoutException.
                TimeSpan timeout = TimeSpan.FromSeconds( 60 );

                // A live provider is reused even while its background build is still running; its
                // operations then block until the key is ready.
                if (m_clientRsaProvider != null && !m_clientRsaProvider.Disposed)
                {
                    return m_clientRsaProvider;
                }

                if (waitForPublicKey)
                {
                    // Blocks while holding the client lock until the key is ready or the timeout
                    // passes, so other client requests wait as well.
                    InitializeClientRsaSecurityKey(timeout);
                }
                else
                {
                    // Returns before the key exists; the outcome arrives later through
                    // ClientInitializationCompleted.
                    InitializeClientRsaSecurityKeyAsync();
                }

                // Reached only when initialization was started, or finished, without throwing.
                return m_clientRsaProvider;
            }
        }

        /// <summary>
        /// Finds the appropriate negotiator encryption provider according to the current user and the current application domain.
        /// </summary>
        /// <param name="waitForPublicKey">
        /// Defines whether we should wait until the RSA key has been fully initialize to returns the
        /// provider.
        /// </param>
        /// <returns>The RSA encryption security provider associated with the dispatcher role.</returns>
        public RsaEncryptionProvider RequestServerEncryptionProvider(bool waitForPublicKey)
        {
            lock (ServerProviderSyncRoot)
            {
                // Same 60-second bound and reuse rules as the client path, under the server lock.
                TimeSpan timeout = TimeSpan.FromSeconds( 60 );

                if (m_serverRsaProvider != null && !m_serverRsaProvider.Disposed)
                {
                    return m_serverRsaProvider;
                }

                if (waitForPublicKey)
                {
                    InitializeServerRsaSecurityKey(timeout);
                }
                else
                {
                    InitializeServerRsaSecurityKeyAsync();
                }

                return m_serverRsaProvider;
            }
        }
        
        private static RsaEncryptionProvider BuildClientProvider()
        {
            // The machine store is used instead of the current user's profile, so any account that
            // can open the container sees the same key. NoPrompt stops the CSP from showing any
            // user interface.
            var cspParameters = new CspParameters
                                    {
                                        // Define the container of the RSA keys
                                        KeyContainerName = ClientKeyContainer,
                                        // Set the flags specific to the RSA client cryptographic service provider
                                        Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.NoPrompt
                                    };

            // Build the RSA provider with the CSP parameters above
            return new RsaEncryptionProvider(cspParameters, true);
        }

        /// <summary>
        /// Builds the cryptogographic prvider parameters to use with an <see cref="RSACryptoServiceProvider"/>.
        /// </summary>
        /// <returns>A filled <see cref="CspParameters"/>.</returns>
        private static CspParameters BuildServerCspParameters()
        {
            // Same store and flags as the client, plus the access control list attached below.
            var cspParameters = new CspParameters
                                    {
                                        // Define the container of the RSA keys
                                        KeyContainerName = ServerKeyContainer,

                                        // Set the flags specific to the RSA server cryptographic service provider
                                        Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.NoPrompt,
                                    };


            // Grant full access to the key container to the Local System and Network Service accounts
            var cryptoKeySecurity = new CryptoKeySecurity();
            // Accounts are identified by well-known SIDs rather than by account names, so the
            // rules do not depend on localized account names.
            var localSystemAccessRule = new CryptoKeyAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                                                                CryptoKeyRights.GenericAll, AccessControlType.Allow);
            var networkAccessRule = new CryptoKeyAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null),
                                                            CryptoKeyRights.GenericAll, AccessControlType.Allow);

            cspParameters.CryptoKeySecurity = cryptoKeySecurity;
            // GenericAll grants every right on the container, including use of the private key and
            // changes to its permissions.
            cspParameters.CryptoKeySecurity.AddAccessRule(localSystemAccessRule);
            cspParameters.CryptoKeySecurity.AddAccessRule(networkAccessRule);

            return cspParameters;
        }

        /// <summary>
        /// Builds the server encryption provider.
        /// </summary>
        /// <returns>The RSA encryption security provider associated to the dispatcher role.</returns>
        private static RsaEncryptionProvider BuildServerProvider()
        {
            var cspParameters = BuildServerCspParameters();
            // Persisting keeps the key in its container after disposal, so later builds reuse the
            // same server key pair.
            return new RsaEncryptionProvider(cspParameters, true);
        }

        // Dispose the specified encryption provider
        private static void DisposeEncryptionProvider(RsaEncryptionProvider encryptionProvider)
        {
            // When this security driver has been disposed, just return
            if (encryptionProvider == null || encryptionProvider.Disposed)
            {
                return;
            }

            // If the key is still being created, Dispose flags cancellation, so a pending
            // asynchronous build ends without raising its completion event.
            encryptionProvider.Dispose();
        }

        private void InitializeClientRsaSecurityKey(TimeSpan duration)
        {
            // Returns early when a live provider exists, after replaying the stored outcome to
            // listeners.
            if (!IsClientProviderInitializationNeeded())
            {
                return;
            }

            // Initialize the encryption provider and wait long enough to get notified when the security provider has been initialized
            Exception thrownException = null;

            // The AutoResetEvent carries the completion signal from the provider's callback thread
            // back to this waiting thread; the using block closes it once waiting ends.
            using (var initializedEvent = new AutoResetEvent(false))
            {
                // Initialize locally EventHandler instance to allow multiple calls to current object (Cannot read from disposed object)
                AutoResetEvent localInitializedEvent = initializedEvent;

                // Copies the reported exception into a local variable that this thread rethrows
                // after the wait.
                EventHandler<ProviderInitializationEventArgs> initializationCompleteHandler =
                    (sender, args) =>
                    {
                        try
                        {
                            thrownException = args.ExceptionThrown;
                            localInitializedEvent.Set();
                        }
                        catch (Exception)
                        {
                            // Ignore any exception when the object is already disposed.
                        }
                    };

                // Initialize the client provider and wait for the timeout or the WaitHandle event
                m_clientRsaProvider = BuildClientProvider();
                // The handler is attached before InitializeProviderAsync so that completion cannot
                // be raised before anyone is listening.
                m_clientRsaProvider.InitializeProviderCompleted += initializationCompleteHandler;

                try
                {
                    m_clientRsaProvider.InitializeProviderAsync();
                    // Example: with a 60-second duration, a key created in 5 seconds signals the
                    // event and WaitOne returns true; if nothing signals within 60 seconds,
                    // WaitOne returns false and a TimeoutException is thrown.
                    if (!initializedEvent.WaitOne(duration))
                    {
                        throw new TimeoutException(@"The initialization has been completed within the specified timeframe.");
                    }
                }
                finally
                {
                    // Detached on every path, so after this method returns the provider no longer
                    // writes to this method's locals.
                    m_clientRsaProvider.InitializeProviderCompleted -= initializationCompleteHandler;
                }
            }

            // Notify initialization exception as it may occurs while building CSP provider
            if (thrownException != null)
            {
                // Rethrows on the requesting thread the failure that the background build
                // reported.
                throw thrownException;
            }
        }

        private void InitializeClientRsaSecurityKeyAsync()
        {
            if (!IsClientProviderInitializationNeeded())
            {
                return;
            }

            // Asynchronous builds report through a factory handler, which stores the outcome and
            // forwards it to ClientInitializationCompleted.
            m_clientRsaProvider = BuildClientProvider();
            m_clientRsaProvider.InitializeProviderCompleted += OnClientRsaProviderInitializationCompleted;
            m_clientRsaProvider.InitializeProviderAsync();
        }

        /// <summary>
        /// Server counterpart of InitializeClientRsaSecurityKey, with the same waiting, timeout and
        /// rethrow rules applied to the server fields.
        /// </summary>
        private void InitializeServerRsaSecurityKey(TimeSpan duration)
        {
            if (IsServerProviderInitializationNeeded() == false)
            {
                return;
            }

            // Initialize the encryption provider and wait long enough to get notified when the security provider has been initialized
            Exception thrownException = null;

            using (var initializedEvent = new AutoResetEvent(false))
            {
                // Initialize locally EventHandler instance to allow multiple calls to current object (Cannot read from disposed object)
                AutoResetEvent localInitializedEvent = initializedEvent;

                EventHandler<ProviderInitializationEventArgs> initializationCompleteHandler =
                    (sender, args) =>
                    {
                        try
                        {
                            thrownException = args.ExceptionThrown;
                            localInitializedEvent.Set();
                        }
                        catch (Exception)
                        {
                            // Ignore any exception when the object is already disposed.
                        }
                    };

                // Initialize the server provider and wait for the timeout or the WaitHandle event
                m_serverRsaProvider = BuildServerProvider();
                m_serverRsaProvider.InitializeProviderCompleted += initializationCompleteHandler;
                try
                {
                    m_serverRsaProvider.InitializeProviderAsync();
                    if (!initializedEvent.WaitOne(duration))
                    {
                        throw new TimeoutException(@"The initialization has been completed within the specified timeframe.");
                    }
                }
                finally
                {
                    m_serverRsaProvider.InitializeProviderCompleted -= initializationCompleteHandler;
                }
            }

            // Notify initialization exception as it may occurs while building CSP provider
            if (thrownException != null)
            {
                throw thrownException;
            }
        }

        /// <summary>
        /// Server counterpart of the asynchronous client build.
        /// </summary>
        private void InitializeServerRsaSecurityKeyAsync()
        {
            if (IsServerProviderInitializationNeeded() == false)
            {
                return;
            }

            m_serverRsaProvider = BuildServerProvider();
            m_serverRsaProvider.InitializeProviderCompleted += OnServerRsaProviderInitializationCompleted;
            m_serverRsaProvider.InitializeProviderAsync();
        }


        private bool IsClientProviderInitializationNeeded()
        {
            // A disposed provider counts as missing, so Dispose followed by Request builds a fresh
            // provider over the same persisted container.
            if (m_clientRsaProvider == null || m_clientRsaProvider.Disposed)
            {
                return true;
            }

            // Notify client encryption provider ready 
            RaiseClientInitializationCompleted(m_lastClientInitializationEventArgs);
            // Listeners receive the stored outcome of an earlier build instead of a new one.
            return false;
        }

        private bool IsServerProviderInitializationNeeded()
        {
            if (m_serverRsaProvider == null || m_serverRsaProvider.Disposed)
            {
                return true;
            }

            // Notify server encryption provider ready 
            RaiseServerInitializationCompleted(m_lastServerInitializationEventArgs);
            return false;
        }

        // Notifies negotiator that the client RSA security provider is initialized
        private void RaiseClientInitializationCompleted(ProviderInitializationEventArgs e)
        {
            var handler = ClientInitializationCompleted;
            if (handler != null)
            {
                // The sender is null rather than the factory, so handlers can rely only on the
                // event arguments.
                handler(null, e);
            }
        }

        // Notifies negotiator that the server RSA security provider is initialized
        private void RaiseServerInitializationCompleted(ProviderInitializationEventArgs e)
        {
            var handler = ServerInitializationCompleted;
            if (handler != null)
            {
                handler(null, e);
            }
        }
    }
}
