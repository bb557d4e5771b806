using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger.Interfaces;
using Lantedor.LicensePlateManagement.Protocol.Client.Net;
using Lantedor.LicensePlateManagement.Protocol.Common;
using Lantedor.LicensePlateManagement.Protocol.Common.Models.Types;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;
using Microsoft.AspNet.SignalR.Client;

namespace Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient.SignalR
{
    public interface ISignalRClient : IDisposable
    {
        event EventHandler<NotificationInfoEventArgs> NotificationReceived;

        event EventHandler Unregister;

        Task<bool> TryConnectAsync();

        Task DisconnectAsync();
    }

    /// <summary>
    /// Receives the notifications the LPM server pushes to the unit through its SignalR hub.
    /// </summary>
    public sealed class SignalRClient : ISignalRClient
    {
        public const string HubName = "NotificationHub";
        public const string NotifyMethodName = "Notify";

        private readonly HubConnection m_hubConnection;
        private readonly LpmServer m_lpmServer;
        private readonly ILogger m_logger;
        private bool m_disposed;

        public SignalRClient(LpmServer lpmServer, LpmClientConfiguration configuration, X509Certificate2 clientCertificate)
        {
            Guard.CheckForNullArgument(lpmServer, nameof(lpmServer));
            Guard.CheckForNullArgument(configuration, nameof(configuration));
            Guard.CheckForNullArgument(clientCertificate, nameof(clientCertificate));

            m_lpmServer = lpmServer;
            m_logger = LoggerFactory.CreateLogger(this, configuration.UnitId);
            m_hubConnection = new HubConnection(lpmServer.Uri.ToString(), new Dictionary<string, string> { { Resources.UnitIdHeaderName, configuration.UnitId.ToString() } });
            m_hubConnection.AddClientCertificate(clientCertificate);
            IHubProxy hubProxy = m_hubConnection.CreateHubProxy(HubName);
            hubProxy.On<NotificationInfo>(NotifyMethodName, OnNotify);
        }

        public event EventHandler<NotificationInfoEventArgs> NotificationReceived;

        public event EventHandler Unregister;

        public async Task<bool> TryConnectAsync()
        {
            try
            {
                await m_hubConnection.Start();
                return true;
            }
            catch (Exception e)
            {
                m_logger.TraceEvent(LoggerEvent.Error, $"Unable to connect to the notifications of {m_lpmServer.Uri}: {e.Message}");
                return false;
            }
        }

        public Task DisconnectAsync()
        {
            if (m_hubConnection.State != ConnectionState.Disconnected)
            {
                m_hubConnection.Stop();
            }

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }

            m_disposed = true;
            Unregister?.Invoke(this, EventArgs.Empty);
            m_hubConnection.Dispose();
        }

        private void OnNotify(NotificationInfo notificationInfo)
        {
            NotificationReceived?.Invoke(this, new NotificationInfoEventArgs(m_lpmServer, notificationInfo));
        }
    }
}
