using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.UploadToCloud
{
    /// <summary>
    /// A telemetry event ready for the transport: its body and its properties.
    /// </summary>
    public class MessageWithInfo
    {
        public byte[] Data { get; set; }

        public IDictionary<string, string> Properties { get; set; }
    }

    /// <summary>
    /// Sent when the extension opens.
    /// </summary>
    public class ConnectMessage
    {
        public DateTime ConnectTime { get; set; }

        public string ExtensionVersion { get; set; }

        public string SharpOsVersion { get; set; }
    }

    /// <summary>
    /// Sent when the extension closes.
    /// </summary>
    public class DisconnectMessage
    {
        public DateTime DisconnectTime { get; set; }
    }

    /// <summary>
    /// Packs the extension's event messages as telemetry events: the message as UTF-8 JSON, with its type
    /// and the extension version as properties.
    /// </summary>
    public class MessagePacker
    {
        public const string MessageTypeProperty = "MessageType";
        public const string ExtensionVersionProperty = "ExtensionVersion";

        private readonly string m_extensionVersion;

        public MessagePacker(string extensionVersion)
        {
            m_extensionVersion = extensionVersion;
        }

        public MessageWithInfo Pack(object message)
        {
            return new MessageWithInfo
            {
                Data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)),
                Properties = new Dictionary<string, string>
                {
                    { MessageTypeProperty, message.GetType().Name },
                    { ExtensionVersionProperty, m_extensionVersion }
                }
            };
        }
    }
}
