// Stand-in for SyslogNet.Client (package not served here): the RFC 5424 serializer.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace SyslogNet.Client.Serialization
{
    public interface ISyslogMessageSerializer
    {
        void Serialize(SyslogMessage message, Stream stream);
    }

    /// <summary>
    /// Writes "&lt;PRI&gt;1 TIMESTAMP HOSTNAME APP-NAME PROCID MSGID - MSG" (RFC 5424), "-" for an absent field.
    /// </summary>
    public class SyslogRfc5424MessageSerializer : ISyslogMessageSerializer
    {
        public void Serialize(SyslogMessage message, Stream stream)
        {
            var priority = (int)message.Facility * 8 + (int)message.Severity;
            var timestamp = message.DateTimeOffset.HasValue
                ? message.DateTimeOffset.Value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture)
                : null;

            var header = string.Format(CultureInfo.InvariantCulture, "<{0}>1 {1} {2} {3} {4} {5} -",
                                       priority,
                                       Field(timestamp, int.MaxValue),
                                       Field(message.HostName, 255),
                                       Field(message.AppName, 48),
                                       Field(message.ProcId, 128),
                                       Field(message.MsgId, 32));
            var text = string.IsNullOrEmpty(message.Message) ? header : header + " " + message.Message;
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        // Header fields are printable US-ASCII without spaces, bounded in length; empty is NILVALUE.
        private static string Field(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
                return "-";
            var builder = new StringBuilder();
            foreach (var c in value)
            {
                if (c > 32 && c < 127)
                    builder.Append(c);
                if (builder.Length == maxLength)
                    break;
            }
            return builder.Length == 0 ? "-" : builder.ToString();
        }
    }
}
