/*
 * Samples every usable adapter once a second and raises NetworkUsageCheck with the busiest one.
 * The adapter list is fixed when the single instance is first requested. Adapters that are down,
 * loopback or without IPv4 statistics are dropped, and the timer starts only if at least one
 * remains, so with none the event never fires. Each tick reads Sent, Received and Usage from every
 * adapter, which also advances their baselines.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Timers;

namespace Lantedor.Diagnostics.Net
{
    public class NetworkWatcher
    {
        #region Instance and Constructors

        private NetworkWatcher()
        {
            LoadNetworkInformation();

            if (IsNetworkInformationAvailable)
            {
                // With no synchronizing object set, the timer raises Elapsed on a thread-pool
                // thread, so handlers of NetworkUsageCheck run there.
                m_timer = new Timer(1000);
                m_timer.Elapsed += OnTimerElapsed;
                m_timer.Start();
            }
        }

        public static NetworkWatcher Instance
        {
            get
            {
                if (s_instance == null)
                {
                    // Double-checked locking: the outer test avoids the lock once the instance
                    // exists, and the inner one stops two first callers from both constructing it.
                    lock (StaticLock)
                    {
                        if (s_instance == null)
                            s_instance = new NetworkWatcher();
                    }
                }

                return s_instance;
            }
        }

        #endregion

        #region Public Properties

        public bool IsNetworkInformationAvailable { get; set; }

        #endregion

        #region Public Members

        /// <summary>
        /// A handler to notify caller of data received from interface.
        /// </summary>
        public event EventHandler<NetworkWatcherEventArgs> NetworkUsageCheck;

        /// <summary>
        /// Raises the NetworkUsageCheck event.
        /// </summary>
        /// <param name="e">Usage of the busiest interface</param>
        protected virtual void OnNetworkUsageCheck(NetworkWatcherEventArgs e)
        {
            NetworkUsageCheck?.Invoke(this, e);
        }

        private void OnTimerElapsed(object sender, EventArgs eventArgs)
        {
            var receivedMax = 0;
            var sentMax = 0;
            var networkUsageMax = 0;
            var networkCard = string.Empty;

            foreach (var networkInformation in m_networkInformations)
            {
                // Sent and Received are read before Usage, since Usage uses the deltas those reads
                // just stored.
                var sent = networkInformation.Sent;
                var received = networkInformation.Received;
                var networkUsage = networkInformation.Usage;

                // An adapter replaces the current best only if neither its usage nor its total
                // traffic is lower, and ties go to the later adapter. Example: with the best at
                // usage 5 and 40 total, an adapter at usage 7 with 30 total is skipped.
                if (networkUsage < networkUsageMax || (received + sent) < (sentMax + receivedMax))
                {
                    continue; //get max usage
                }

                sentMax = sent;
                receivedMax = received;
                networkUsageMax = networkUsage;
                networkCard = networkInformation.Network.ParsedDescription();
            }

            // The event is raised on every tick, even if no adapter was chosen, in which case it
            // carries zeros and an empty card name.
            var eventNetwork = new NetworkWatcherEventArgs(sentMax, receivedMax, networkUsageMax, networkCard);
            OnNetworkUsageCheck(eventNetwork);
        }

        private void LoadNetworkInformation()
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var networkInterface in interfaces)
            {
                // Filter loopback or non-operational interfaces.
                if (networkInterface.OperationalStatus != OperationalStatus.Up ||
                    networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                // Filter interfaces that don't have valid IPv4 Statistics.
                var networkInformation = new NetworkInformation(networkInterface);
                if (networkInformation.IsValid())
                    m_networkInformations.Add(networkInformation);
            }

            IsNetworkInformationAvailable = m_networkInformations.Count > 0;
        }

        #endregion

        #region Fields

        private static readonly object StaticLock = new object();
        private static NetworkWatcher s_instance;
        private readonly List<NetworkInformation> m_networkInformations = new List<NetworkInformation>();
        private Timer m_timer;

        #endregion
    }
}
