using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;
using System.Threading;
using Lantedor.Updater.Handlers.Net;
using Lantedor.Updater.Handlers.Services;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Configuration;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Messaging.Service;
using Lantedor.Updater.Shared.Runtime;

namespace Lantedor.Updater.Handlers.Management.Requests
{
    /// <summary>
    /// Contains shared data between all request processors.
    /// </summary>
    internal sealed class RequestProcessorContext : IDisposable
    {
        private const uint MaxInventoryCache = 3;
        private readonly PairingProxy m_pairingProxy;
        private bool m_disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="RequestProcessorContext"/> class.
        /// </summary>
        /// <param name="pairingProxy">The pairing proxy.</param>
        public RequestProcessorContext(PairingProxy pairingProxy)
        {
            m_pairingProxy = pairingProxy;
            InventoryCache = new InventoryCache(MaxInventoryCache);
        }

        /// <summary>
        /// Event signaled when the MobileSharpHost has changed.
        /// </summary>
        public event EventHandler<EventArgs> HostChanged;

        /// <summary>
        /// Gets the inventory cache.
        /// </summary>
        /// <value>The inventory cache.</value>
        public InventoryCache InventoryCache { get; private set; }

        /// <summary>
        /// Gets or sets the mobile sharp host.
        /// </summary>
        /// <value>The mobile sharp host.</value>
        public MobileSharpHost MobileSharpHost { get; set; }

        /// <summary>
        /// Gets the plate reader installation path.
        /// </summary>
        /// <value>The plate reader installation path.</value>
        public string PlateReaderInstallationPath
        {
            get { return MobileSharpHost.MainApplication.InstallationPath; }
        }

        /// <summary>
        /// Gets or sets the proxy.
        /// </summary>
        /// <value>The proxy.</value>
        public IProxy Proxy { get; set; }

        /// <summary>
        /// Gets or sets the UpdaterService installation path.
        /// </summary>
        /// <value>The service installation path.</value>
        public string ServiceInstallationPath { get; set; }

        /// <summary>
        /// Gets or sets the updater callback.
        /// </summary>
        /// <value>The updater callback.</value>
        public IUpdaterCallback UpdaterCallback { get; set; }

        /// <summary>
        /// Gets or sets the updater service download manager to notify.
        /// </summary>
        /// <value>The updater service download manager.</value>
        public UpdaterServiceDownloadManager UpdaterServiceDownloadManager { get; set; }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (m_disposed)
                return;

            m_disposed = true;

            if (!disposing)
                return;

            if (UpdaterServiceDownloadManager != null)
                UpdaterServiceDownloadManager.Dispose();
        }

        /// <summary>
        /// Notifies the host change.
        /// </summary>
        public void NotifyHostChange()
        {
            RaiseHostChanged();
        }

        /// <summary>
        /// Waits for the patroller to reconnect (if needed).
        /// </summary>
        /// <returns>True if Patroller is connected otherwise false.</returns>
        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "AutoResetEvent can be disposed multiple times.")]
        public bool WaitForReconnectedPatroller()
        {
            // Cache current IsConnected state to prevent Patroller to close before we verify its connection states.
            bool isConnected = m_pairingProxy.IsConnected;

            using (var connectedEvent = new AutoResetEvent(false))
            {
                EventHandler<EventArgs> connected = (s, e) => { connectedEvent.Set(); };
                m_pairingProxy.Connected += connected;

                try
                {
                    if (!isConnected)
                    {
                        m_pairingProxy.ReconnectToPatroller(MobileSharpHost);
                        isConnected = connectedEvent.WaitOne(TimeSpan.FromSeconds(10));
                    }

                    if (isConnected)
                    {
                        HostNotificationMessage hostNotificationMessage = new HostNotificationMessage(MobileSharpHost);
                        m_pairingProxy.Send(hostNotificationMessage);
                    }
                }
                finally
                {
                    m_pairingProxy.Connected -= connected;
                }
            }

            return isConnected;
        }

        internal void DisableDownloadManager()
        {
            if (UpdaterServiceDownloadManager != null)
                UpdaterServiceDownloadManager.DisableDownloadManager();
        }

        /// <summary>
        /// Invoked when the mobile sharp host has changed.
        /// </summary>
        private void RaiseHostChanged()
        {
            if (HostChanged != null)
                HostChanged(this, new EventArgs());
        }
    }
}
