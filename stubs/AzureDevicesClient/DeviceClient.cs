// Stand-in for Microsoft.Azure.Devices.Client.DeviceClient (Azure IoT Hub device client): instead of a hub, it
// writes each telemetry event and each uploaded blob to a folder, <folder>/<hub host name>/<device id>/events|blobs.
// The folder is the appSettings key "DeviceClientFolder" (default: DeviceClient beside the program).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client.Exceptions;

namespace Microsoft.Azure.Devices.Client
{
    public enum TransportType
    {
        Amqp = 0,
        Http1 = 1,
        Amqp_WebSocket_Only = 2,
        Amqp_Tcp_Only = 3,
        Mqtt = 4,
        Mqtt_WebSocket_Only = 5,
        Mqtt_Tcp_Only = 6,
    }

    public sealed class DeviceClient : IDisposable
    {
        public const string FolderSettingKey = "DeviceClientFolder";

        private static int s_sequence;
        private readonly string m_deviceFolder;
        private IRetryPolicy m_retryPolicy;
        private bool m_closed;

        private DeviceClient(string deviceFolder)
        {
            m_deviceFolder = deviceFolder;
        }

        public static DeviceClient Create(string hostname, IAuthenticationMethod authenticationMethod, TransportType transportType)
        {
            if (string.IsNullOrEmpty(hostname))
            {
                throw new ArgumentNullException(nameof(hostname));
            }

            if (authenticationMethod == null)
            {
                throw new ArgumentNullException(nameof(authenticationMethod));
            }

            if (string.IsNullOrEmpty(authenticationMethod.DeviceId))
            {
                throw new DeviceNotFoundException("No device id given.");
            }

            var root = ConfigurationManager.AppSettings[FolderSettingKey];
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceClient");
            }

            return new DeviceClient(Path.Combine(root, hostname, authenticationMethod.DeviceId));
        }

        public void SetRetryPolicy(IRetryPolicy retryPolicy)
        {
            m_retryPolicy = retryPolicy;
        }

        public Task SendEventAsync(Message message)
        {
            return Task.Run(() =>
            {
                ThrowIfClosed();
                var name = NextName();
                var folder = CreateFolder("events");
                File.WriteAllBytes(Path.Combine(folder, name + ".dat"), message.GetBytes());

                var properties = new StringBuilder();
                foreach (var pair in message.Properties)
                {
                    properties.Append(pair.Key).Append('=').Append(pair.Value).AppendLine();
                }

                File.WriteAllText(Path.Combine(folder, name + ".properties"), properties.ToString());
            });
        }

        public Task UploadToBlobAsync(string blobName, Stream source)
        {
            return Task.Run(() =>
            {
                ThrowIfClosed();
                var folder = CreateFolder("blobs");
                using (var file = File.Create(Path.Combine(folder, Path.GetFileName(blobName))))
                {
                    source.CopyTo(file);
                }
            });
        }

        public Task CloseAsync()
        {
            m_closed = true;
            return Task.FromResult(0);
        }

        public void Dispose()
        {
            m_closed = true;
        }

        private void ThrowIfClosed()
        {
            if (m_closed)
            {
                throw new ObjectDisposedException(nameof(DeviceClient));
            }
        }

        private string CreateFolder(string kind)
        {
            try
            {
                return Directory.CreateDirectory(Path.Combine(m_deviceFolder, kind)).FullName;
            }
            catch (IOException e)
            {
                throw new IotHubCommunicationException("Cannot write to " + m_deviceFolder, e);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new UnauthorizedException("Cannot write to " + m_deviceFolder, e);
            }
        }

        private static string NextName()
        {
            return DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff", CultureInfo.InvariantCulture) + "_" +
                   Interlocked.Increment(ref s_sequence).ToString("D6", CultureInfo.InvariantCulture);
        }
    }
}
