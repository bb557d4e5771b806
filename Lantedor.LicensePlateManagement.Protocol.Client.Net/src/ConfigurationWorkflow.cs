using System;
using System.Net.Http;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient.SignalR;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger.Interfaces;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.EventArguments;
using Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion;
using Lantedor.LicensePlateManagement.Protocol.Common.Models.Types;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;
using Microsoft.Rest;
using Newtonsoft.Json;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    /// <summary>
    /// Configuration workflow to get configuration attributes of LpmClient.
    /// </summary>
    internal class ConfigurationWorkflow : IDisposable
    {
        /// <summary>
        /// GPS coordinates have been updated.
        /// </summary>
        public event EventHandler<GpsCoordinatesEventArgs> GpsCoordinatesUpdated;

        /// <summary>
        /// Server information must have been changed.
        /// </summary>
        public event EventHandler<ServersInformationEventArgs> ServersInformationUpdated;

        /// <summary>
        /// A rerigister notification is required.
        /// </summary>
        public event EventHandler ReregisterRequired;

        /// <summary>
        /// A trigger read notification has been received.
        /// </summary>
        public event EventHandler<TriggerReadEventArgs> TriggerRead;

        /// <summary>
        /// WatchItems information as been updated.
        /// </summary>
        public event EventHandler<WatchItemsEventArgs> WatchItemsChanged;

        /// <summary>
        /// The protocol clients used for operations.
        /// </summary>
        private readonly ILpmProtocolClients m_protocolClients;

        /// <summary>
        /// The client configuration.
        /// </summary>
        private readonly LpmClientConfiguration m_configuration;

        /// <summary>
        /// The logger dedicated to this class.
        /// </summary>
        private readonly ILogger m_logger;

        #region public methods

        /// <summary>
        /// Creates the workflow for configuration of license plate manager.
        /// </summary>
        ///
        /// <param name="protocolClients">The protocol clients.</param>
        /// <param name="configuration">The client configuration.</param>
        public ConfigurationWorkflow(ILpmProtocolClients protocolClients, LpmClientConfiguration configuration)
        {
            Guard.CheckForNullArgument(protocolClients, nameof(protocolClients));
            Guard.CheckForNullArgument(configuration, nameof(configuration));

            m_logger = LoggerFactory.CreateLogger(this, configuration.UnitId);

            protocolClients.NewSignalRClientAvailable += OnNewSignalRClientAvailable;

            foreach (var lpmServerClient in protocolClients.GetAllSignalRClients())
            {
                lpmServerClient.NotificationReceived += OnNotificationReceived;
                lpmServerClient.Unregister += OnUnregister;
            }

            m_configuration = configuration;
            m_protocolClients = protocolClients;
        }

        /// <summary>
        /// Disposes the current instance.
        /// </summary>
        public void Dispose()
        {
            m_protocolClients.NewSignalRClientAvailable -= OnNewSignalRClientAvailable;

            foreach (var lpmServerClient in m_protocolClients.GetAllSignalRClients())
            {
                lpmServerClient.NotificationReceived -= OnNotificationReceived;
                lpmServerClient.Unregister -= OnUnregister;
            }
        }

        /// <summary>
        /// Called whenever a new LpmServerClient must be subscribed.
        /// </summary>
        private void OnNewSignalRClientAvailable(object sender, EventArgs e)
        {
            m_logger.TraceEvent(LoggerEvent.Debug, $"Registering for new notifications. ");

            if (!(sender is ISignalRClient lpmServerClient))
            {
                return;
            }

            lpmServerClient.NotificationReceived += OnNotificationReceived;
            lpmServerClient.Unregister += OnUnregister;
        }

        /// <summary>
        /// Called whenever a client instance is disposed.
        /// </summary>
        private void OnUnregister(object sender, EventArgs e)
        {
            if (!(sender is ISignalRClient lpmServerClient))
            {
                return;
            }

            m_logger.TraceEvent(LoggerEvent.Debug, $"Unregistering for notifications. ");

            lpmServerClient.NotificationReceived -= OnNotificationReceived;
            lpmServerClient.Unregister -= OnUnregister;
        }

        /// <summary>
        /// Called whenever a notification is received.
        /// </summary>
        private async void OnNotificationReceived(object sender, NotificationInfoEventArgs notificationInfoEventArgs)
        {
            m_logger.TraceEvent(LoggerEvent.Debug, $"Notification received. ");

            // process all notifications
            foreach (var notification in notificationInfoEventArgs.NotificationInfo.Notifications)
            {
                var sourceLpmServer = notificationInfoEventArgs.SourceLpmServer;

                switch (notification.NotificationType)
                {
                    case NotificationType.GpsCoordinatesUpdated:

                        await NotifyCoordinatesUpdated(sourceLpmServer);
                        break;

                    case NotificationType.ServerInformationUpdated:

                        await NotifyServerInformationUpdated(sourceLpmServer);
                        break;

                    case NotificationType.ReregisterRequired:

                        NotifyReregister();
                        break;

                    case NotificationType.WatchItemsChanged:

                        await NotifyWatchItems(sourceLpmServer);
                        break;

                    case NotificationType.TriggerRead:

                        NotifyTriggerRead(notification.NotificationContent);
                        break;

                    default:

                        break;
                }
            }
        }

        /// <summary>
        /// Updates the certificate thumbprint of the client.
        /// </summary>
        ///
        /// <returns>True if the thumbprint has been correctly updated, false if it failed.</returns>
        public async Task<bool> UpdateClientCertificateThumbprintAsync(CertificateThumbprintInfo certificateThumbprintInfo)
        {
            Guard.CheckForNullArgument(certificateThumbprintInfo, nameof(certificateThumbprintInfo));

            try
            {
                var clients = m_protocolClients.ConnectedClient;
                var configurationTranslators = clients.ConfigurationTranslators;

                var resultCertificateThumbprint = await configurationTranslators.PutCertificateThumbprintAsync(m_configuration.UnitId, certificateThumbprintInfo);

                if (!resultCertificateThumbprint.Failed)
                {
                    return true;
                }

                m_logger.TraceEvent(LoggerEvent.Error, $"The following error occurred while updating the certificate thumbprint: {resultCertificateThumbprint.ErrorMessage}.");
            }
            catch (ObjectDisposedException)
            {
                m_logger.TraceEvent(LoggerEvent.Warning, $"An object was disposed while updating the certificate thumbprint.");
            }
            catch (Exception e)
            {
                m_logger.TraceEvent(LoggerEvent.Error, $"The following exception occurred while updating the certificate thumbprint: {e}.");
            }

            return false;
        }

        /// <summary>
        /// Starts the given action in background, catches any exception and forward the refined exceeption to the error action.
        /// </summary>
        ///
        /// <param name="action">The action to run.</param>
        /// <param name="error">If an error occurs while running the action, this action is called. <seealso cref="FireAndForget"/>.</param>
        private void FireAndForget(Action action, Action<Exception> error)
        {
            Guard.CheckForNullArgument(action, nameof(action));
            Guard.CheckForNullArgument(error, nameof(error));

            Task.Run(() =>
                     {
                         try
                         {
                             action();
                         }
                         catch (Exception e)
                         {
                             error(e);
                         }
                     })
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Retrieves the information regarding the GPS coordinates.
        /// </summary>
        ///
        /// <returns>The task completes once the coordinates have been updated.</returns>
        private async Task NotifyCoordinatesUpdated(LpmServer sourceLpmServer)
        {
            m_logger.TraceEvent(LoggerEvent.Debug, $"Gps Notification is being processed. ");

            var clients = m_protocolClients.GetAllClientsForServer(sourceLpmServer);
            var configurationTranslators = clients.ConfigurationTranslators;

            try
            {
                var gpsInfo = await configurationTranslators.GetGpsInfoAsync(m_configuration.UnitId);

                m_logger.TraceEvent(LoggerEvent.Debug, $"Gps Information Retrieved. ");

                FireAndForget(() => GpsCoordinatesUpdated?.Invoke(this, new GpsCoordinatesEventArgs(sourceLpmServer, gpsInfo)),
                              e => m_logger.TraceEvent(LoggerEvent.Error, $"Unable to process Gps Data: {e}"));
            }
            catch (Exception e)
            {
                m_logger.TraceEvent(LoggerEvent.Error, $"Unable to retrieve Gps Data: {e}");
            }
        }

        /// <summary>
        /// Retrieves the information regarding the server information.
        /// </summary>
        ///
        /// <returns>The task completes once the server information has been updated.</returns>
        private async Task NotifyServerInformationUpdated(LpmServer sourceLpmServer)
        {
            m_logger.TraceEvent(LoggerEvent.Debug, $"Server Information Notification is being processed.");

            var clients = m_protocolClients.GetAllClientsForServer(sourceLpmServer);
            var configurationTranslators = clients.ConfigurationTranslators;
            try
            {
                var serverInfo = await configurationTranslators.GetLpmServersInfoAsync(m_configuration.UnitId);

                m_logger.TraceEvent(LoggerEvent.Debug, $"Server Information Retrieved. ");

                FireAndForget(() => ServersInformationUpdated?.Invoke(this, new ServersInformationEventArgs(sourceLpmServer, serverInfo)),
                              e => m_logger.TraceEvent(LoggerEvent.Error, $"Unable to process server information: {e}"));
            }
            catch (Exception e)
            {
                m_logger.TraceEvent(LoggerEvent.Error, $"Unable to retrieve server information: {e}");
            }
        }

        /// <summary>
        /// Calls the reregister required event
        /// </summary>
        private void NotifyReregister()
        {
            m_logger.TraceEvent(LoggerEvent.Debug, $"Reregister Notification is being processed.");

            FireAndForget(() => ReregisterRequired?.Invoke(this, EventArgs.Empty),
                          e => m_logger.TraceEvent(LoggerEvent.Error, $"Unable to process reregister notification: {e}"));
        }

        /// <summary>
        /// Calls the trigger read required event
        /// </summary>
        private void NotifyTriggerRead(string notificationContent)
        {
            m_logger.TraceEvent(LoggerEvent.Debug, $"Trigger Read Notification is being processed.");

            FireAndForget(() =>
            {
                var triggerReadInfo = JsonConvert.DeserializeObject<TriggerReadInfo>(notificationContent);
                TriggerRead?.Invoke(null, new TriggerReadEventArgs(triggerReadInfo.DeviceName));
            },
            e => m_logger.TraceEvent(LoggerEvent.Error, $"Unable to process Trigger Read notification: {e}"));
        }

        /// <summary>
        /// Retrieve the information regarding the WatchItems
        /// </summary>
        ///
        /// <returns>The task completes once the WatchItems have been updated.</returns>
        private async Task NotifyWatchItems(LpmServer sourceLpmServer)
        {
            m_logger.TraceEvent(LoggerEvent.Debug, $"WatchItems Notification is being processed.");

            var clients = m_protocolClients.GetAllClientsForServer(sourceLpmServer);
            var configurationTranslators = clients.ConfigurationTranslators;

            try
            {
                var watchItemsInfo = await configurationTranslators.GetWatchItemsAsync(m_configuration.UnitId);

                m_logger.TraceEvent(LoggerEvent.Debug, $"WatchItems Information Retrieved. ");

                FireAndForget(() =>
                {
                    var watchItemsEventArgs = new WatchItemsEventArgs(sourceLpmServer, watchItemsInfo);
                    WatchItemsChanged?.Invoke(this, watchItemsEventArgs);
                },
                e => m_logger.TraceEvent(LoggerEvent.Error, $"Unable to process WatchItems Data: {e}"));
            }
            catch (Exception e)
            {
                m_logger.TraceEvent(LoggerEvent.Error, $"Unable to retrieve WatchItems Data: {e}");
            }
        }
        #endregion
    }
}
