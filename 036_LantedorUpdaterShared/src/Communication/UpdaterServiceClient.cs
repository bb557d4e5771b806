/*
 * The application side of the updater service: connects to the updater service on the loopback
 * port 8666 and greets it with the application (main application and none other), again at each
 * reconnection, so that the updater knows the application and can update it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Net;

namespace Lantedor.Updater.Shared.Communication
{
    public sealed class UpdaterServiceClient : IDisposable
    {
        public const int UpdaterServicePort = 8666;

        private readonly ClientTransceiver<IUpdaterMessage> m_transceiver;
        private bool m_disposed;

        public UpdaterServiceClient(Application mainApplication)
        {
            MainApplication = mainApplication;
            m_transceiver = new ClientTransceiver<IUpdaterMessage> { IpEndPoint = new IPEndPoint(IPAddress.Loopback, UpdaterServicePort) };
            m_transceiver.Connected += OnTransceiverConnected;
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

        private void OnTransceiverConnected(object sender, EventArgs e)
        {
            Logger.Instance.WriteInfo(TraceSourceType.UpdaterService, "Connected to the updater service: sending greetings.");
            m_transceiver.Send(new GreetingsMessage { MainApplication = MainApplication, AdditionalApplications = new List<Application>() });
        }
    }
}
