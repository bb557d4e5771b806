/*
 * Adapts a DeviceClient to IAzureIoTHubDeviceClient, with each member forwarding its call
 * unchanged to the wrapped client. Instances come only from Create, because the constructor is
 * protected, and the wrapper owns the client: Dispose disposes it.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.UploadToCloud
{
    /// <summary>
    /// Simple implementation of <see cref="IAzureIoTHubDeviceClient"/> forwarding calls to a <see cref="DeviceClient"/>.
    /// </summary>
    internal class AzureIoTHubDeviceClientWrapper : IAzureIoTHubDeviceClient, IDisposable
    {
        private readonly DeviceClient m_deviceClient;

        protected AzureIoTHubDeviceClientWrapper(DeviceClient deviceClient)
        {
            m_deviceClient = deviceClient;
        }

        public void Dispose()
        {
            m_deviceClient.Dispose();
        }

        public static IAzureIoTHubDeviceClient Create(string hostname, IAuthenticationMethod authenticationMethod, TransportType transportType)
        {
            // Any exception from DeviceClient.Create propagates to the caller, and no wrapper is
            // created.
            return new AzureIoTHubDeviceClientWrapper(DeviceClient.Create(hostname, authenticationMethod, transportType));
        }

        public Task CloseAsync()
        {
            return m_deviceClient.CloseAsync();
        }

        public Task SendEventAsync(Message message)
        {
            return m_deviceClient.SendEventAsync(message);
        }

        public void SetRetryPolicy(IRetryPolicy retryPolicy)
        {
            m_deviceClient.SetRetryPolicy(retryPolicy);
        }

        public Task UploadToBlobAsync(string filename, System.IO.Stream stream)
        {
            // The task is returned without being awaited, so upload failures surface only when the
            // caller awaits it.
            return m_deviceClient.UploadToBlobAsync(filename, stream);
        }
    }
}
