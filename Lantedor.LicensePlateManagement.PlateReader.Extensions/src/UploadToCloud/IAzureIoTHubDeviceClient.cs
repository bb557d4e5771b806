using Microsoft.Azure.Devices.Client;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.UploadToCloud
{
    public interface IAzureIoTHubDeviceClient : IDisposable
    {
        /// <summary>
        /// Disconnect from cloud device hub
        /// </summary>
        /// <returns></returns>
        Task CloseAsync();

        /// <summary>
        /// Send telemetry event message (read information) to the cloud
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        Task SendEventAsync(Message message);

        /// <summary>
        /// Set transport retry policy
        /// </summary>
        /// <param name="retryPolicy"></param>
        void SetRetryPolicy(IRetryPolicy retryPolicy);

        /// <summary>
        /// Upload  a file to the cloud
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="stream"></param>
        /// <returns></returns>
        Task UploadToBlobAsync(string filename, Stream stream);
    }
}
