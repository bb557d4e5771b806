/*
 * Keeps one connection to an Azure IoT Hub and records its health in ConnectionState. Open gets an
 * authentication method from the provider, builds the device client through the injected factory
 * and turns SDK retries off. SendEventAsync and UploadAsync do nothing until a client exists, then
 * set ConnectionState from each outcome. Close closes and disposes the client. m_shouldLogError is
 * shared by all of these, so that in a run of send or upload failures only the first is logged
 * until some operation succeeds.
 */
using System;
using System.IO;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Exceptions;
using Lantedor.LicensePlateManagement.Logger;
using System.Threading.Tasks;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.UploadToCloud
{
    /// <summary>
    /// A <see cref="ITransport"/> connecting to ~Azure IoT Hub~ backend.
    /// Microsoft's documentation advise us to keep a single instance of the transport. We follow their recommandation.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "AzureIoTHubTransport extends ITransport, which is IDisposable. Disposing AzureIoTHubTransport just call Close.")]
    internal class AzureIoTHubTransport : ITransport
    {
        private readonly IAuthenticationMethodProvider m_authenticationMethodProvider;
        private readonly ILogClient m_logClient;
        private readonly Func<string, IAuthenticationMethod, IAzureIoTHubDeviceClient> m_deviceClientProvider;
        private const string SourceName = "UploadToCloudExtension";

        /// <summary>
        /// CertificateThumbprint and DeviceId are read from the provider on each access, so they
        /// reflect its most recent GetAuthenticationMethod call.
        /// </summary>
        public string CertificateThumbprint => m_authenticationMethodProvider.CertificateThumbprint;

        public ConnectionState ConnectionState { get; private set; }

        public string DeviceId => m_authenticationMethodProvider.DeviceId;

        /// <summary>
        /// Indicates whether or not this transport is connected. <see cref="ConnectionState"/> is <see cref="ConnectionState.Connected"/>
        /// </summary>
        public bool IsConnected => ConnectionState == ConnectionState.Connected;

        /// <summary>
        /// Whether or not the next error should be logged; needed to prevent log inflation following an indefinite error such as inability to connect to hub.
        /// </summary>
        private bool m_shouldLogError;


        /// <summary>
        /// The client we are using for communication with the IoT hub.
        /// It may be null in certain situation.
        /// </summary>
        private IAzureIoTHubDeviceClient m_deviceClient;

        public AzureIoTHubTransport(IAuthenticationMethodProvider authenticationMethodProvider, ILogClient logClient, Func<string, IAuthenticationMethod, IAzureIoTHubDeviceClient> deviceClientProvider)
        {
            m_authenticationMethodProvider = authenticationMethodProvider;
            m_logClient = logClient;
            m_deviceClientProvider = deviceClientProvider;
            // Before Open, the state is WaitingForConnection and the next send or upload failure
            // will be logged.
            ConnectionState = ConnectionState.WaitingForConnection;
            m_shouldLogError = true;
        }

        public void Close()
        {
            if (m_deviceClient == null)
            { return; }

            try
            {
                m_logClient?.LogDebug(SourceName, "Closing connection");
                var task = m_deviceClient.CloseAsync();
                // Waits at most 1000 ms. On a timeout the client is still disposed and released
                // below, and the state still becomes Disconnected.
                if (!task.Wait(1000))
                {
                    m_logClient?.LogError(SourceName, "Timeout during connection closing.");
                }

                m_deviceClient.Dispose();
                m_deviceClient = null;
                ConnectionState = ConnectionState.Disconnected;
            }
            catch (Exception ex)
            {
                // Task.Wait wraps a failed close in an AggregateException, which none of the
                // checks in ConnectionErrorFromException match, so that case ends as
                // DisconnectedUnknownError and the client stays assigned.
                ConnectionState = ConnectionErrorFromException(ex);
                m_logClient?.LogError(SourceName, "Error during connection closing", ex); // Do not use ex directly in format, we need full stacktrace
            }
        }

        public void Open(string hostname)
        {
            // Get the authentication method for the transport
            IAuthenticationMethod authenticationMethod;
            try
            {
                authenticationMethod = m_authenticationMethodProvider.GetAuthenticationMethod();
            }
            catch (Exception ex)
            {
                ConnectionState = ConnectionState.NoLocalAuthentication;
                m_logClient?.LogError(SourceName, "Error when getting authentication method.", ex);
                // Open logs its own failures unconditionally, then clears the flag so that a
                // following send or upload failure is not logged again before a success.
                m_shouldLogError = false;
                return;
            }

            if (authenticationMethod == null)
            {
                ConnectionState = ConnectionState.NoLocalAuthentication;
                m_logClient?.LogError(SourceName, "No authentication method available. Cannot connect.");
                m_shouldLogError = false;
                return;
            }

            // Try to create a device client
            try
            {
                m_logClient?.LogInformation(SourceName, $"Creating device client toward '{hostname}'");
                m_deviceClient = m_deviceClientProvider(hostname, authenticationMethod);
                // With NoRetry the client does not retry failed operations itself, so each failure
                // reaches the catch blocks below and is turned into a ConnectionState.
                m_deviceClient.SetRetryPolicy(new NoRetry());
                // Connected here only means the client was created; the first failed send or
                // upload replaces it with an error state.
                ConnectionState = ConnectionState.Connected;
                m_shouldLogError = true;
            }
            catch (Exception ex)
            {
                ConnectionState = ConnectionErrorFromException(ex);
                m_logClient?.LogError(SourceName, "Error when creating a device client.", ex);
                m_shouldLogError = false;
            }
        }

        public async Task SendEventAsync(MessageWithInfo messageWithInfo)
        {
            // Without a client, the message is dropped silently and ConnectionState is left
            // unchanged.
            if (m_deviceClient == null)
            { return; }

            try
            {
                var message = new Message(messageWithInfo.Data);
                if (messageWithInfo.Properties != null)
                {
                    foreach (var pair in messageWithInfo.Properties)
                    {
                        message.Properties.Add(pair.Key, pair.Value);
                    }
                }

                await m_deviceClient.SendEventAsync(message);
                ConnectionState = ConnectionState.Connected;
                m_shouldLogError = true;
            }
            catch (Exception ex)
            {
                ConnectionState = ConnectionErrorFromException(ex);
                // Example: two sends fail in a row. The first is logged and clears the flag, and
                // the second only updates ConnectionState. A later successful upload sets the flag
                // again, so the next failure is logged.
                if (m_shouldLogError)
                {
                    m_logClient?.LogError(SourceName, $"Error when sending Azure message. State = {ConnectionState}", ex); // Do not use ex directly in format, we need full stacktrace
                }

                m_shouldLogError = false;
            }
        }

        public async Task<bool> UploadAsync(string filename, Stream stream)
        {
            if (m_deviceClient == null)
            {
                // false tells the caller nothing was uploaded, both here when no client exists and
                // below when the upload throws.
                return false;
            }

            try
            {
                await m_deviceClient.UploadToBlobAsync(filename, stream);
                ConnectionState = ConnectionState.Connected;
                m_shouldLogError = true;
                return true;
            }
            catch (Exception ex) // Do not use ex directly in format, we need full stacktrace
            {
                ConnectionState = ConnectionErrorFromException(ex);
                if (m_shouldLogError)
                {
                    m_logClient?.LogError(SourceName, "Error when uploading data", ex);
                }
                m_shouldLogError = false;
                return false;
            }
        }

        /// <summary>
        /// The checks use is, so subclasses of the tested exception types match too. Any other
        /// exception, for example a TimeoutException or an AggregateException, falls through to
        /// DisconnectedUnknownError.
        /// </summary>
        private static ConnectionState ConnectionErrorFromException(Exception exception)
        {
            if (exception is DeviceNotFoundException)
            { return ConnectionState.UnknownDevice; }

            if (exception is UnauthorizedException)
            { return ConnectionState.Unauthorized; }

            if (exception is IotHubCommunicationException)
            { return ConnectionState.Unreacheable; }

            return ConnectionState.DisconnectedUnknownError;
        }
    }
}
