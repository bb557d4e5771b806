/*
 * Wraps a connected but unpaired remote updater service, keeps its remote endpoint for equality
 * and hashing, and owns the service for disposal.
 */
using System;
using System.Net;
using Lantedor.Updater.Handlers.HostHandlers;

namespace Lantedor.Updater.Handlers.Management.Pairing
{
    /// <summary>
    /// Represents an instance of an updater service that is connected, but that hasn't been paired yet.
    /// </summary>
    internal sealed class UnidentifiedHost : IDisposable
    {
        private readonly IPEndPoint m_remoteEndPoint;

        private Boolean m_disposed;

        /// <param name="remoteUpdaterService">the connected updater service</param>
        public UnidentifiedHost(RemoteUpdaterService remoteUpdaterService)
        {
            RemoteUpdaterService = remoteUpdaterService;

            // The endpoint is captured at construction for Equals and GetHashCode; a null service
            // fails here with a NullReferenceException.
            m_remoteEndPoint = RemoteUpdaterService.RemoteIpEndPoint;
        }

        /// <summary>
        /// Gets the connected <see cref="RemoteUpdaterService"/>.
        /// </summary>
        public RemoteUpdaterService RemoteUpdaterService { get; private set; }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        private void Dispose(Boolean disposing)
        {
            if (!disposing)
                return;

            // The flag makes repeat Dispose calls do nothing, so the wrapped remote service is
            // disposed at most once.
            if (m_disposed)
                return;

            m_disposed = true;

            RemoteUpdaterService.Dispose();
        }

        public override bool Equals(object obj)
        {
            var other = obj as UnidentifiedHost;
            if (other == null)
                return false;

            // Any null endpoint makes the instances unequal. Otherwise two instances match when
            // both address and port match, even if they wrap different service objects.
            if (m_remoteEndPoint == null || other.m_remoteEndPoint == null)
                return false;

            return m_remoteEndPoint.Address.Equals(other.m_remoteEndPoint.Address) &&
                   m_remoteEndPoint.Port.Equals(other.m_remoteEndPoint.Port);
        }

        public override int GetHashCode()
        {
            if (m_remoteEndPoint == null)
                return 0;

            unchecked
            {
                // XOR of the address and port hashes keeps equal instances hashing alike,
                // consistent with Equals; a null endpoint hashes to 0.
                return m_remoteEndPoint.Address.GetHashCode() ^ m_remoteEndPoint.Port.GetHashCode();
            }
        }
    }
}
