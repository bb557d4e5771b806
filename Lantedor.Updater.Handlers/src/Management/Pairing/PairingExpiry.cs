/*
 * Records when a pairing connection began and whether it has been identified, then reports whether
 * a given timeout has elapsed since that moment; the two shared timeouts apply to every instance.
 */
namespace Lantedor.Updater.Handlers.Management.Pairing
{
    using System;

    /// <summary>
    /// Stamp of pairing for each connected role.
    /// </summary>
    internal sealed class PairingExpiry
    {
        private readonly DateTime m_connectedTimestamp;

        public static TimeSpan IdentificationTimeout { get; set; }

        public static TimeSpan BroadcastResponseTimeout { get; set; }

        public bool IsIdentified { get; set; }

        static PairingExpiry()
        {
            IdentificationTimeout = TimeSpan.FromSeconds(10);
            BroadcastResponseTimeout = TimeSpan.FromSeconds(20);
        }

        public PairingExpiry()
        {
            IsIdentified = false;
            m_connectedTimestamp = DateTime.UtcNow;
        }

        public bool IsExpired(TimeSpan timeout)
        {
            // The comparison is inclusive: an instance created exactly 10 seconds ago is already
            // expired for a 10-second timeout.
            return DateTime.UtcNow.Subtract(m_connectedTimestamp) >= timeout;
        }
    }
}
