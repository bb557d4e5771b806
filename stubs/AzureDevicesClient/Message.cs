// Stand-in for Microsoft.Azure.Devices.Client.Message (an IoT Hub telemetry message): its body and properties.
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Azure.Devices.Client
{
    public sealed class Message
    {
        private readonly byte[] m_body;

        public Message(byte[] byteArray)
        {
            m_body = byteArray ?? new byte[0];
        }

        public Message(Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream?.CopyTo(copy);
                m_body = copy.ToArray();
            }
        }

        public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();

        public byte[] GetBytes()
        {
            return m_body;
        }
    }
}
