/*
 * Builds a syslog sender for a given server and port, choosing a TCP or UDP transport from the
 * protocol name.
 */
using System;
using SyslogNet.Client.Transport;

namespace Lantedor.LicensePlateManagement.Logger
{
    public class SyslogMessageSenderFactory : ISyslogMessageSenderFactory
    {
        public virtual ISyslogMessageSender Get(string server, int port, string protocol)
        {
            // Upper-casing lets "tcp" match "TCP"; a null protocol throws here, and any other name
            // falls to the NotSupportedException below.
            switch (protocol.ToUpper())
            {
                case "TCP":
                    var tcpSender = new SyslogTcpSender(server, port)
                    {
                        messageTransfer = MessageTransfer.NonTransparentFraming
                    };
                    return tcpSender;
                case "UDP":
                    var udpSender = new SyslogUdpSender(server, port);
                    return udpSender;
                default:
                    throw new NotSupportedException($"Network protocol '{protocol}' not supported.");
            }
        }
    }
}
