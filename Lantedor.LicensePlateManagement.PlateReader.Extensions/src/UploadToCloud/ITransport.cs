using System.IO;
using System.Threading.Tasks;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.UploadToCloud
{
    public interface ITransport
    {
        /// <summary>
        /// Close the connection with the hub
        /// </summary>
        void Close();

        /// <summary>
        /// Open the connection with the given IoT hostname
        /// </summary>
        /// <param name="hostname">The domain name, without the .azure-devices.net</param>
        void Open(string hostname);

        /// <summary>
        /// Upload a blob to Azure
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="stream"></param>
        /// <returns></returns>
        Task<bool> UploadAsync(string filename, Stream stream);

        /// <summary>
        /// Send a telemetry event to Azure
        /// </summary>
        /// <param name="messageWithInfo"></param>
        /// <returns></returns>
        Task SendEventAsync(MessageWithInfo messageWithInfo);

        string CertificateThumbprint { get; }

        string DeviceId { get; }

        ConnectionState ConnectionState { get; }

        bool IsConnected { get; }
    }
}
