/*
 * The application side of the updater service: connects to the updater service on the loopback
 * port 8666 and greets it with the application (main application and none other), again at each
 * reconnection, so that the updater knows the application and can update it. A lost or refused
 * connection (the updater service restarted, say) is tried again every 5 seconds.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Net;

namespace Lantedor.Updater.Shared.Communication
{
    public sealed class UpdaterServiceClient : IDisposable
    {
        public const int UpdaterServicePort = 8666;

        private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);

        private readonly ClientTransceiver<IUpdaterMessage> m_transceiver;
        private readonly Timer m_reconnectTimer;
        private bool m_disposed;

        public UpdaterServiceClient(Application mainApplication)
        {
            MainApplication = mainApplication;
            m_transceiver = new ClientTransceiver<IUpdaterMessage> { IpEndPoint = new IPEndPoint(IPAddress.Loopback, UpdaterServicePort) };
            m_transceiver.Connected += OnTransceiverConnected;
            m_transceiver.Disconnected += OnTransceiverDisconnected;
            m_reconnectTimer = new Timer(_ => Reconnect());
        }

        public Application MainApplication { get; private set; }

        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }

            m_disposed = true;
            m_transceiver.Connected -= OnTransceiverConnected;
            m_transceiver.Disconnected -= OnTransceiverDisconnected;
            m_reconnectTimer.Dispose();
            m_transceiver.Dispose();
        }

        /// <summary>
        /// Connects again, which greets the updater service again.
        /// </summary>
        public void Restart()
        {
            m_transceiver.Disconnect();
            Start();
        }

        public void Start()
        {
            m_transceiver.ConnectAsync();
        }

        private void OnTransceiverDisconnected(object sender, EventArgs e)
        {
            try
            {
                m_reconnectTimer.Change(ReconnectDelay, Timeout.InfiniteTimeSpan);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Reconnect()
        {
            if (!m_disposed && !m_transceiver.IsConnected)
            {
                Start();
            }
        }

        private void OnTransceiverConnected(object sender, EventArgs e)
        {
            Logger.Instance.WriteInfo(TraceSourceType.UpdaterService, "Connected to the updater service: sending greetings.");
            m_transceiver.Send(new GreetingsMessage { MainApplication = MainApplication, AdditionalApplications = new List<Application>() });
        }
    }
}
