/*
 * Tracks two kinds of pending pairing state: broadcasts from mobile hosts waiting for a
 * connection, and connections whose host is not yet identified, each stamped with a PairingExpiry.
 * A connection is paired when RegisterIdentifiedConnection finds it among the unidentified
 * connections and finds a broadcast with the same pairing token; the broadcast's details are
 * copied onto the connection's host and both entries are dropped. A one-shot timer, armed by the
 * register methods only while something is pending, removes expired entries, raises
 * BroadcastDiscarded or ConnectionDiscarded, and then re-arms itself. Where both dictionary locks
 * are held, the unidentified-hosts lock is taken first, and StartExpiryTimer takes the timer lock
 * before either.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lantedor.Updater.Handlers.HostHandlers;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Entities;
using MobileSharpHost = Lantedor.Updater.Shared.Communication.DataContracts.MobileSharpHost;

namespace Lantedor.Updater.Handlers.Management.Pairing
{
    internal sealed class PairingExpiryMonitor : IDisposable
    {
        /// <summary>
        /// Each entry's PairingExpiry is created on registration and checked against
        /// BroadcastResponseTimeout.
        /// </summary>
        readonly IDictionary<MobileSharpHost, PairingExpiry> m_broadcastsPending;
        readonly object m_broadcastsPendingSyncRoot = new object();
        /// <summary>
        /// Created disabled, with infinite due time and period; only StartExpiryTimer arms it,
        /// always as a one-shot.
        /// </summary>
        readonly Timer m_expiryTimer;
        readonly object m_expiryTimerSyncRoot = new object();
        /// <summary>
        /// Each entry's PairingExpiry is checked against IdentificationTimeout.
        /// </summary>
        readonly IDictionary<UnidentifiedHost, PairingExpiry> m_unidentifiedHosts;
        readonly object m_unidentifiedHostsSyncRoot = new object();
        bool m_disposed;
        /// <summary>
        /// True while the timer is armed. It is read and written under m_expiryTimerSyncRoot, so
        /// concurrent register calls arm the timer once.
        /// </summary>
        bool m_timerStarted;

        public PairingExpiryMonitor()
        {
            m_broadcastsPending = new Dictionary<MobileSharpHost, PairingExpiry>();
            m_unidentifiedHosts = new Dictionary<UnidentifiedHost, PairingExpiry>();
            m_expiryTimer = new Timer(OnTimerExpiry, null, Timeout.Infinite, Timeout.Infinite);
        }

        #region Events

        public event EventHandler<BroadcastDiscardedEventArgs> BroadcastDiscarded;
        public event EventHandler<ConnectionDiscardedEventArgs> ConnectionDiscarded;

        #endregion

        #region IDisposable Implementation

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// m_disposed is set first, so repeated calls return early. The timer is disposed under its
        /// lock, and StartExpiryTimer rechecks m_disposed inside that lock before calling Change.
        /// Unidentified hosts are disposed, while broadcasts are only cleared. No discard events
        /// are raised.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (m_disposed)
                return;

            m_disposed = true;
            if (!disposing)
                return;

            lock (m_expiryTimerSyncRoot)
            {
                m_expiryTimer.Dispose();
            }
            lock (m_unidentifiedHostsSyncRoot)
            {
                foreach (var unidentifiedHost in m_unidentifiedHosts.Keys)
                {
                    unidentifiedHost.Dispose();
                }
                m_unidentifiedHosts.Clear();
                lock (m_broadcastsPendingSyncRoot)
                {
                    m_broadcastsPending.Clear();
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// m_timerStarted is cleared before cleanup so the StartExpiryTimer call in finally can
        /// re-arm the timer. The finally re-arms it even if an event handler throws.
        /// StartExpiryTimer leaves the timer idle once both dictionaries are empty.
        /// </summary>
        private void OnTimerExpiry(object state)
        {
            if (m_disposed)
                return;
            lock (m_expiryTimerSyncRoot)
            {
                m_timerStarted = false;
            }
            try
            {
                ClearExpiredConnections();
                ClearExpiredBroadcasts();
            }
            finally
            {
                StartExpiryTimer();
            }
        }

        /// <summary>
        /// Logs each pending broadcast as its camera orientations joined by spaces, followed by the
        /// pairing port and token. Logs each unidentified connection as its local endpoint.
        /// </summary>
        public void Display()
        {
            lock (m_unidentifiedHostsSyncRoot)
            {
                lock (m_broadcastsPendingSyncRoot)
                {
                    foreach (var pair in m_broadcastsPending)
                    {
                        var message = String.Concat(String.Join(" ", pair.Key.CameraOrientations.CameraOrientations.Select(cao => cao.CameraOrientation.ToString()).ToArray()), " ", pair.Key.PairingPort, " ", pair.Key.PairingToken);
                        Logger.Instance.WriteInfo(Shared.Diagnostics.TraceSourceType.Manifest, "Broadcast: " + message);
                    }
                    foreach (var pair in m_unidentifiedHosts)
                    {
                        var message = pair.Key.RemoteUpdaterService.LocalIpEndPoint.ToString();
                        Logger.Instance.WriteInfo(Shared.Diagnostics.TraceSourceType.Manifest, "Unidentified: " + message);
                    }
                }
            }
        }

        /// <summary>
        /// When raiseEvent is true, handlers run while the broadcasts lock is still held and before
        /// the dictionary is cleared.
        /// </summary>
        public void ClearPendingBroadcasts(bool raiseEvent)
        {
            lock (m_broadcastsPendingSyncRoot)
            {
                if (raiseEvent)
                {
                    foreach (var mobileSharpHost in m_broadcastsPending.Keys)
                    {
                        RaiseBroadcastDiscarded(mobileSharpHost);
                    }
                }
                m_broadcastsPending.Clear();
            }
        }

        /// <summary>
        /// Matching is by endpoint, not by key equality. A broadcast matches on IP address and
        /// pairing port. An unidentified connection matches when its local endpoint address and
        /// port equal the host's IP address and pairing port.
        /// </summary>
        public bool HasPairingStarted(MobileSharpHost mobileSharpHost)
        {
            lock (m_unidentifiedHostsSyncRoot)
            {
                lock (m_broadcastsPendingSyncRoot)
                {
                    return
                        m_broadcastsPending.Any(h => EndpointEquals(h.Key, mobileSharpHost)) ||
                        m_unidentifiedHosts.Any(uh => LocalEndpointEquals(uh.Key.RemoteUpdaterService, mobileSharpHost));
                }
            }
        }

        /// <summary>
        /// A new wrapper is built only for the lookup, so the stored entry is found through
        /// UnidentifiedHost's equality. No event is raised and the timer is left as it is.
        /// </summary>
        public void IgnoreUnidentifiedConnection(RemoteUpdaterService remoteUpdaterService)
        {
            lock (m_unidentifiedHostsSyncRoot)
            {
                var unidentifiedHost = new UnidentifiedHost(remoteUpdaterService);
                m_unidentifiedHosts.Remove(unidentifiedHost);
            }
        }

        /// <summary>
        /// Re-registering an equal host replaces its entry and so restarts its expiry. Removing
        /// first avoids the ArgumentException that Add throws on a duplicate key. The timer is
        /// armed after the lock is released, keeping the timer-lock-first order.
        /// </summary>
        public void RegisterBroadcast(MobileSharpHost mobileSharpHost)
        {
            lock (m_broadcastsPendingSyncRoot)
            {
                if (m_broadcastsPending.ContainsKey(mobileSharpHost))
                {
                    m_broadcastsPending.Remove(mobileSharpHost);
                }

                m_broadcastsPending.Add(mobileSharpHost, new PairingExpiry());
            }

            StartExpiryTimer();
        }

        /// <summary>
        /// Returns false when the connection's host is not a MobileSharpHost, the connection is not
        /// pending, or no pending broadcast has the same pairing token. On success, the
        /// connection's host takes a clone of the orientations plus the IP, port and name from the
        /// broadcast, and both pending entries are removed.
        /// </summary>
        public bool RegisterIdentifiedConnection(RemoteUpdaterService remoteUpdaterService)
        {
            var unknownHost = remoteUpdaterService.Host as MobileSharpHost;
            if (unknownHost == null)
            {
                return false;
            }
            lock (m_unidentifiedHostsSyncRoot)
            {
                lock (m_broadcastsPendingSyncRoot)
                {
                    var unidentifiedHost = new UnidentifiedHost(remoteUpdaterService);
                    if (!m_unidentifiedHosts.ContainsKey(unidentifiedHost))
                    {
                        return false;
                    }
                    var mobileSharpHost = m_broadcastsPending.Keys.FirstOrDefault(i => i.PairingToken == unknownHost.PairingToken);
                    if (mobileSharpHost == null)
                    {
                        return false;
                    }
                    // Cloning keeps the connection's host from sharing the orientation collection
                    // with the broadcast's host.
                    unknownHost.CameraOrientations = (CameraOrientationAssociations)mobileSharpHost.CameraOrientations.Clone();
                    unknownHost.IpAddress = mobileSharpHost.IpAddress;
                    unknownHost.PairingPort = mobileSharpHost.PairingPort;
                    unknownHost.Name = Helpers.CameraOrientationExtension.ToString(mobileSharpHost);
                    m_unidentifiedHosts.Remove(unidentifiedHost);
                    m_broadcastsPending.Remove(mobileSharpHost);
                }
            }
            return true;
        }

        /// <summary>
        /// Same replace-then-add pattern as RegisterBroadcast: a repeat registration restarts the
        /// connection's expiry.
        /// </summary>
        public void RegisterUnidentifiedConnection(RemoteUpdaterService remoteUpdaterService)
        {
            lock (m_unidentifiedHostsSyncRoot)
            {
                var unidentifiedHost = new UnidentifiedHost(remoteUpdaterService);
                if (m_unidentifiedHosts.ContainsKey(unidentifiedHost))
                {
                    m_unidentifiedHosts.Remove(unidentifiedHost);
                }

                m_unidentifiedHosts.Add(unidentifiedHost, new PairingExpiry());
            }

            StartExpiryTimer();
        }

        static bool EndpointEquals(MobileSharpHost leftSharpHost, MobileSharpHost rightSharpHost)
        {
            return leftSharpHost.IpAddress.Equals(rightSharpHost.IpAddress) &&
                   leftSharpHost.PairingPort == rightSharpHost.PairingPort;
        }

        static bool LocalEndpointEquals(RemoteUpdaterService remoteUpdaterService, MobileSharpHost mobileSharpHost)
        {
            return remoteUpdaterService.LocalIpEndPoint.Address.Equals(mobileSharpHost.IpAddress) &&
                   remoteUpdaterService.LocalIpEndPoint.Port == mobileSharpHost.PairingPort;
        }

        /// <summary>
        /// Expired keys are snapshotted with ToList before removal, because removing while
        /// enumerating the dictionary would throw. Events are raised after the lock is released, so
        /// handlers run without it.
        /// </summary>
        void ClearExpiredBroadcasts()
        {
            var expiredBroadcasts = new List<MobileSharpHost>();
            List<MobileSharpHost> expiredBroadcastsKeys;
            lock (m_broadcastsPendingSyncRoot)
            {
                expiredBroadcastsKeys = m_broadcastsPending
                    .Where(c => c.Value.IsExpired(PairingExpiry.BroadcastResponseTimeout))
                    .Select(c => c.Key)
                    .ToList();

                foreach (var expiredBroadcastKey in expiredBroadcastsKeys)
                {
                    expiredBroadcasts.Add(expiredBroadcastKey);
                    m_broadcastsPending.Remove(expiredBroadcastKey);
                }
            }

            foreach (MobileSharpHost expiredBroadcast in expiredBroadcasts)
            {
                RaiseBroadcastDiscarded(expiredBroadcast);
            }
        }

        /// <summary>
        /// Uses the same snapshot-then-remove pattern with IdentificationTimeout. Handlers receive
        /// the RemoteUpdaterService, not the wrapper.
        /// </summary>
        void ClearExpiredConnections()
        {
            var expiredConnections = new List<RemoteUpdaterService>();
            List<UnidentifiedHost> expiredUnidentifiedHostsKeys;
            lock (m_unidentifiedHostsSyncRoot)
            {
                expiredUnidentifiedHostsKeys = m_unidentifiedHosts
                    .Where(c => c.Value.IsExpired(PairingExpiry.IdentificationTimeout))
                    .Select(c => c.Key)
                    .ToList();

                foreach (var expiredUnidentifiedHostsKey in expiredUnidentifiedHostsKeys)
                {
                    expiredConnections.Add(expiredUnidentifiedHostsKey.RemoteUpdaterService);
                    m_unidentifiedHosts.Remove(expiredUnidentifiedHostsKey);
                }
            }


            foreach (RemoteUpdaterService expiredConnection in expiredConnections)
            {
                RaiseConnectionDiscarded(expiredConnection);
            }
        }

        /// <summary>
        /// Copying the delegate to a local stops a concurrent unsubscribe from nulling it between
        /// the check and the call.
        /// </summary>
        void RaiseBroadcastDiscarded(MobileSharpHost mobileSharpHost)
        {
            EventHandler<BroadcastDiscardedEventArgs> broadcastDiscardedEvent = BroadcastDiscarded;
            if (broadcastDiscardedEvent != null)
            {
                broadcastDiscardedEvent(this, new BroadcastDiscardedEventArgs(mobileSharpHost));
            }
        }

        void RaiseConnectionDiscarded(RemoteUpdaterService remoteUpdaterService)
        {
            EventHandler<ConnectionDiscardedEventArgs> connectionDiscardedEvent = ConnectionDiscarded;
            if (connectionDiscardedEvent != null)
            {
                connectionDiscardedEvent(this, new ConnectionDiscardedEventArgs(remoteUpdaterService));
            }
        }

        #region Timer

        /// <summary>
        /// Arms the timer only if it is not already armed, the monitor is not disposed, and at
        /// least one entry is pending. The due time is IdentificationTimeout with a period of -1
        /// ms, meaning no repeat. As a result, broadcasts are also checked only at that cadence. An
        /// entry added while the timer is armed does not reschedule it; the entry is checked at the
        /// next firing and, if not yet expired, at a later one.
        /// </summary>
        void StartExpiryTimer()
        {
            if (m_disposed)
                return;
            lock (m_expiryTimerSyncRoot)
            {
                // m_disposed is rechecked under the lock because Dispose may have run since the
                // unlocked check.
                if (m_timerStarted || m_disposed)
                    return;

                lock (m_unidentifiedHostsSyncRoot)
                {
                    lock (m_broadcastsPendingSyncRoot)
                    {
                        if (m_unidentifiedHosts.Count == 0 && m_broadcastsPending.Count == 0)
                            return;
                    }
                }
                m_timerStarted = true;
                m_expiryTimer.Change(PairingExpiry.IdentificationTimeout, TimeSpan.FromMilliseconds(-1));
            }
        }

        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// The value is a snapshot taken under both locks. It is true if either a broadcast or an
        /// unidentified connection is pending.
        /// </summary>
        public bool IsPairingInProgress
        {
            get
            {
                bool inProgress;
                lock (m_unidentifiedHostsSyncRoot)
                {
                    lock (m_broadcastsPendingSyncRoot)
                    {
                        inProgress = m_broadcastsPending.Any() || m_unidentifiedHosts.Any();
                    }
                }
                return inProgress;
            }
        }

        #endregion
    }
}
