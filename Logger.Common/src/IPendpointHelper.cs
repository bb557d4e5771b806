using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Lantedor.LicensePlateManagement.Logger
{
    /// <summary>
    /// Reads the syslog server setting: "host", "host:port", "a.b.c.d:port" or "[v6]:port"; the
    /// port defaults to 514 (syslog) and a host name is resolved to its first IPv4 address.
    /// </summary>
    public static class IPendpointHelper
    {
        private const int DefaultSyslogPort = 514;

        public static IPEndPoint ParseIPEndPoint(string endPoint)
        {
            if (string.IsNullOrWhiteSpace(endPoint))
                throw new FormatException("Empty end point.");

            string host = endPoint.Trim();
            int port = DefaultSyslogPort;

            int colon = host.LastIndexOf(':');
            bool bracketed = host.StartsWith("[");
            if (colon > 0 && (bracketed ? host.LastIndexOf(']') < colon : host.IndexOf(':') == colon))
            {
                port = int.Parse(host.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture);
                host = host.Substring(0, colon);
            }
            host = host.Trim('[', ']');

            if (port < IPEndPoint.MinPort || port > IPEndPoint.MaxPort)
                throw new FormatException("Invalid port: " + port);

            IPAddress address;
            if (!IPAddress.TryParse(host, out address))
            {
                address = Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                if (address == null)
                    throw new FormatException("Unknown host: " + host);
            }

            return new IPEndPoint(address, port);
        }
    }
}
