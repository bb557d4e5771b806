/*
 * Keeps one versioned client collection per configured server in a dictionary, built from the
 * configuration and client certificate at construction. Every getter takes the read lock.
 * UpdateClients takes the write lock to dispose all existing collections, rebuild the set from a
 * new configuration and raise NewSignalRClientAvailable for each new SignalR client. It also
 * reports whether the source server dropped out of the new set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient.SignalR;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger.Interfaces;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    internal class LpmProtocolClients : ILpmProtocolClients
    {
        /// <summary>
        /// Kept so UpdateClients can build replacement collections with the same certificate.
        /// </summary>
        private readonly X509Certificate2 m_clientCertificate;
        /// <summary>
        /// Default construction forbids recursion, so the thread holding the write lock in
        /// UpdateClients cannot enter the read lock; an event handler calling a getter on that
        /// thread would throw LockRecursionException.
        /// </summary>
        private readonly ReaderWriterLockSlim m_clientReaderWriterLock = new ReaderWriterLockSlim();
        private readonly Dictionary<LpmServer, ILpmProtocolVersionedClients> m_clients = new Dictionary<LpmServer, ILpmProtocolVersionedClients>();
        private readonly ILogger m_logger;

        public LpmProtocolClients(LpmClientConfiguration configuration, X509Certificate2 clientCertificate)
        {
            Guard.CheckForNullArgument(configuration, nameof(configuration));
            Guard.CheckForNullArgument(clientCertificate, nameof(clientCertificate));
            m_clientCertificate = clientCertificate;
            m_logger = LoggerFactory.CreateLogger(this, configuration.UnitId);
            // Rejects an empty server list, so at least one collection exists once construction
            // succeeds.
            if (!configuration.LpmServers.Servers.Any())
            {
                throw new Exception("No Servers configured!");
            }

            foreach (LpmServer lpmServer in configuration.LpmServers.Servers)
            {
                LpmProtocolVersionedClients lpmProtocolVersionedClientCollection = new LpmProtocolVersionedClients(lpmServer, configuration, m_clientCertificate);

                AddClientCollection(lpmServer, lpmProtocolVersionedClientCollection);
            }
        }

        /// <summary>
        /// Set from outside and read without the lock; UpdateClients never changes it, so it can
        /// still point at a collection that UpdateClients has disposed.
        /// </summary>
        public ILpmProtocolVersionedClients ConnectedClient { get; set; }

        public event EventHandler NewSignalRClientAvailable;

        public IVersionedClient GetClient(LpmServer lpmServer,int version)
        {
            Guard.CheckForNullArgument(lpmServer, nameof(lpmServer));
            m_clientReaderWriterLock.EnterReadLock();
            try
            {
                // A server missing from the dictionary throws KeyNotFoundException; the finally
                // releases the read lock in every case.
                return m_clients[lpmServer].VersionedClients[version];
            }
            finally
            {
                m_clientReaderWriterLock.ExitReadLock();
            }
        }

        public ILpmProtocolVersionedClients GetAllClientsForServer(LpmServer lpmServer)
        {
            Guard.CheckForNullArgument(lpmServer, nameof(lpmServer));
            m_clientReaderWriterLock.EnterReadLock();
            try
            {
                return m_clients[lpmServer];
            }
            finally
            {
                m_clientReaderWriterLock.ExitReadLock();
            }
        }

        public List<ISignalRClient> GetAllSignalRClients()
        {
            m_clientReaderWriterLock.EnterReadLock();
            try
            {
                IEnumerable<ISignalRClient> signalRClients = m_clients.Select(i => i.Value.SignalRClient);
                // ToList runs inside the lock so the snapshot is taken before release; a lazy
                // Select would enumerate later, unprotected from UpdateClients clearing the
                // dictionary.
                return signalRClients.ToList();
            }
            finally
            {
                m_clientReaderWriterLock.ExitReadLock();
            }
        }

        public List<LpmServer> GetAllServerUris()
        {
            m_clientReaderWriterLock.EnterReadLock();
            try
            {
                IEnumerable<LpmServer> lpmServers = m_clients.Keys;
                // Copied for the same reason, since Keys is a live view of the dictionary.
                return lpmServers.ToList();
            }
            finally
            {
                m_clientReaderWriterLock.ExitReadLock();
            }
        }

        public void UpdateClients(LpmClientConfiguration configuration, LpmServer sourceServer, out bool unitMoved)
        {
            Guard.CheckForNullArgument(configuration, nameof(configuration));
            Guard.CheckForNullArgument(sourceServer, nameof(sourceServer));
            m_clientReaderWriterLock.EnterWriteLock();
            try
            {
                string serverUriString = string.Join(", ", configuration.LpmServers.Servers.Select(s => s.Uri.ToString()));

                m_logger.TraceEvent(LoggerEvent.Information, $"Disposing clients in order to update to newer servers: {serverUriString}.");

                // Disposed before clearing, because once cleared the old collections are no longer
                // reachable from here.
                DisposeClients(m_clients);
                m_clients.Clear();

                foreach (LpmServer server in configuration.LpmServers.Servers)
                {
                    LpmProtocolVersionedClients lpmProtocolVersionedClientCollection = new LpmProtocolVersionedClients(server, configuration, m_clientCertificate);

                    // Raised with the write lock held and before the collection is stored; getters
                    // called from other threads block until the rebuild finishes.
                    NewSignalRClientAvailable?.Invoke(lpmProtocolVersionedClientCollection.SignalRClient, EventArgs.Empty);

                    AddClientCollection(server,lpmProtocolVersionedClientCollection);
                }

                // Uses LpmServer equality as the dictionary does: with servers A and B configured
                // and sourceServer C, C is not a key, so unitMoved is true.
                unitMoved = !m_clients.ContainsKey(sourceServer);
                if (unitMoved)
                { 
                    m_logger.TraceEvent(LoggerEvent.Information, "UpdateClients has detected that unit has moved.");
                }
            }
            finally
            {
                m_clientReaderWriterLock.ExitWriteLock();
            }
        }

        public void UpdateClients(LpmClientConfiguration configuration, LpmServer sourceServer)
        {
            bool notused = false;
            // Same rebuild, with the moved flag discarded.
            UpdateClients(configuration, sourceServer, out notused);
        }

        private void AddClientCollection(LpmServer lpmServer, ILpmProtocolVersionedClients lpmProtocolVersionedClientCollection)
        {
            // A server listed twice keeps only its first collection.
            if (!m_clients.ContainsKey(lpmServer))
            {
                m_clients.Add(lpmServer,lpmProtocolVersionedClientCollection);
            }
        }

        private static void DisposeClients(Dictionary<LpmServer, ILpmProtocolVersionedClients> clients)
        {
            foreach (var lpmProtocolVersionedClient in clients.Values)
            {
                lpmProtocolVersionedClient.Dispose();
            }
        }
    }
}
