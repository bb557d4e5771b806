// Stand-in for SyslogNet.Client (package not served here): UDP and TCP senders.
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using SyslogNet.Client.Serialization;

namespace SyslogNet.Client.Transport
{
    public interface ISyslogMessageSender : IDisposable
    {
        void Send(SyslogMessage message, ISyslogMessageSerializer serializer);
    }

    /// <summary>TCP framing (RFC 6587): a trailing line feed, or the length in front.</summary>
    public enum MessageTransfer
    {
        OctetCounting = 0,
        NonTransparentFraming = 1
    }

    /// <summary>One datagram per message.</summary>
    public class SyslogUdpSender : ISyslogMessageSender
    {
        private readonly UdpClient m_udpClient;

        public SyslogUdpSender(string hostname, int port)
        {
            m_udpClient = new UdpClient(hostname, port);
        }

        public void Send(SyslogMessage message, ISyslogMessageSerializer serializer)
        {
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(message, stream);
                var datagram = stream.ToArray();
                m_udpClient.Send(datagram, datagram.Length);
            }
        }

        public void Dispose()
        {
            m_udpClient.Close();
        }
    }

    /// <summary>A stream of messages over one TCP connection, framed per <see cref="messageTransfer"/>.</summary>
    public class SyslogTcpSender : ISyslogMessageSender
    {
        private readonly TcpClient m_tcpClient;
        private readonly Stream m_stream;

        public MessageTransfer messageTransfer;

        public SyslogTcpSender(string hostname, int port)
        {
            m_tcpClient = new TcpClient(hostname, port);
            m_stream = m_tcpClient.GetStream();
            messageTransfer = MessageTransfer.OctetCounting;
        }

        public void Send(SyslogMessage message, ISyslogMessageSerializer serializer)
        {
            byte[] frame;
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(message, stream);
                frame = stream.ToArray();
            }

            if (messageTransfer == MessageTransfer.OctetCounting)
            {
                var prefix = Encoding.ASCII.GetBytes(frame.Length.ToString(CultureInfo.InvariantCulture) + " ");
                m_stream.Write(prefix, 0, prefix.Length);
                m_stream.Write(frame, 0, frame.Length);
            }
            else
            {
                m_stream.Write(frame, 0, frame.Length);
                m_stream.WriteByte((byte)'\n');
            }
            m_stream.Flush();
        }

        public void Dispose()
        {
            m_stream.Dispose();
            m_tcpClient.Close();
        }
    }
}
