/*
 * The connection of a host handler to the update provider (the application's security center end
 * point), over the updater's TCP messaging: subscribes the host, raises UpdatesAvailable for each
 * update notification, downloads files chunk by chunk (UpdateFileRequest, answered by
 * UpdateFileResponse raised as FileResponseReceived), and sends status notifications. The
 * messages go through a BufferedClientTransceiver (as ClientTransceiverConfigurator configures it),
 * which keeps them while the provider can't be reached; the connection is then tried again every
 * 10 seconds, and the subscription is sent again at each connection.
 */
using System;
using System.Net;
using System.Threading;
using Lantedor.Updater.Handlers.Services;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Messaging.Provider;
using Lantedor.Updater.Shared.Net;

namespace Lantedor.Updater.Handlers.Net
{
    public sealed class ProviderProxy : IProxy, IDisposable
    {
        private static readonly TimeSpan ReconnectInterval = TimeSpan.FromSeconds(10);

        private readonly IClientTransceiver<IUpdaterMessage> m_transceiver;
        private readonly Timer m_reconnectTimer;
        private Host m_subscribedHost;
        private bool m_disposed;

        public ProviderProxy(IPEndPoint providerEndPoint)
        {
            m_transceiver = ClientTransceiverConfigurator<IUpdaterMessage>.Configure(new BufferedClientTransceiver());
            m_transceiver.IpEndPoint = providerEndPoint;
            m_transceiver.MessagesReceived += OnTransceiverMessagesReceived;
            m_transceiver.Disconnected += OnTransceiverDisconnected;
            m_transceiver.Connected += OnTransceiverConnected;
            m_reconnectTimer = new Timer(_ => Connect());
        }

        public event EventHandler<EventArgs> Disconnected;

        public event EventHandler<AsyncFileDownloadedEventArgs> FileResponseReceived;

        public event EventHandler<UpdatesNotificationEventArgs> UpdatesAvailable;

        public bool IsConnected
        {
            get { return m_transceiver.IsConnected; }
        }

        public bool SupportTimeoutDeactivation
        {
            get { return false; }
        }

        public void Connect()
        {
            if (m_transceiver.IpEndPoint == null || IsConnected)
            {
                return;
            }

            try
            {
                m_transceiver.Connect();
            }
            catch (Exception e)
            {
                Logger.Instance.WriteWarning(TraceSourceType.Provider, string.Format("Unable to reach the provider at {0}: {1}", m_transceiver.IpEndPoint, e.Message));
                if (!m_disposed)
                {
                    m_reconnectTimer.Change(ReconnectInterval, Timeout.InfiniteTimeSpan);
                }
            }
        }

        public void DeactivateTimeout()
        {
        }

        public void Disconnect()
        {
            m_reconnectTimer.Change(Timeout.Infinite, Timeout.Infinite);
            m_transceiver.Disconnect();
        }

        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }

            m_disposed = true;
            m_reconnectTimer.Dispose();
            m_transceiver.Connected -= OnTransceiverConnected;
            m_transceiver.MessagesReceived -= OnTransceiverMessagesReceived;
            m_transceiver.Disconnected -= OnTransceiverDisconnected;
            m_transceiver.Dispose();
        }

        /// <summary>
        /// Asks the provider for the file from the given position; the id of the request comes back
        /// in each UpdateFileResponse.
        /// </summary>
        public Guid DownloadFile(UpdateFile updateFile, long currentPosition)
        {
            var request = new UpdateFileRequest(m_subscribedHost, updateFile) { CurrentPosition = currentPosition, Id = Guid.NewGuid(), Timestamp = DateTime.UtcNow };
            Send(request);
            return request.Id;
        }

        public void Send(IUpdaterMessage message)
        {
            m_transceiver.Send(message);
        }

        public void Subscribe(Host host)
        {
            m_subscribedHost = host;
            if (IsConnected)
            {
                SendSubscription();
            }
        }

        private void OnTransceiverConnected(object sender, EventArgs e)
        {
            if (m_subscribedHost != null)
            {
                SendSubscription();
            }
        }

        private void SendSubscription()
        {
            Logger.Instance.WriteInfo(TraceSourceType.Provider, "Subscribing " + m_subscribedHost + " to the provider at " + m_transceiver.IpEndPoint);
            m_transceiver.Send(new SubscribeProviderMessage(m_subscribedHost) { Id = Guid.NewGuid(), Timestamp = DateTime.UtcNow });
        }

        private void OnTransceiverDisconnected(object sender, EventArgs e)
        {
            var disconnected = Disconnected;
            if (disconnected != null)
            {
                disconnected(this, e);
            }
        }

        private void OnTransceiverMessagesReceived(object sender, MessagesReceivedEventArgs e)
        {
            foreach (var message in e.Messages)
            {
                var notification = message as UpdateNotificationMessage;
                if (notification != null)
                {
                    var updatesAvailable = UpdatesAvailable;
                    if (updatesAvailable != null)
                    {
                        updatesAvailable(this, new UpdatesNotificationEventArgs(notification));
                    }

                    continue;
                }

                var fileResponse = message as UpdateFileResponse;
                if (fileResponse != null)
                {
                    var fileResponseReceived = FileResponseReceived;
                    if (fileResponseReceived != null)
                    {
                        fileResponseReceived(this, new AsyncFileDownloadedEventArgs(fileResponse));
                    }
                }
            }
        }
    }
}
