/*
 * Contract for obtaining a syslog sender by server, port and protocol.
 */
using SyslogNet.Client.Transport;

namespace Lantedor.LicensePlateManagement.Logger
{
    public interface ISyslogMessageSenderFactory
    {
        ISyslogMessageSender Get(string server, int port, string protocol);
    }
}
