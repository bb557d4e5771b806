using System;

namespace Lantedor.LicensePlateManagement.Logger.Internals
{
    /// <summary>
    /// Logger service name and the UDP port the logger listens on (5050, or SharpLoggerPort when set).
    /// </summary>
    public static class Constants
    {
        private static readonly int Port;

        public const string ServiceName = "CompactLogger";

        public static int UdpLoggerListeningPort => Port;

        static Constants()
        {
            Port = 5050;

            if (Environment.GetEnvironmentVariable("SharpLoggerPort") != null)
            {
                int.TryParse(Environment.GetEnvironmentVariable("SharpLoggerPort"), out int port);
                if (port > 0 && port < 65536)
                {
                    Port = port;
                }
            }
        }
    }
}
