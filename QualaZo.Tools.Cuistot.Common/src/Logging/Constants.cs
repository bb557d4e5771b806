namespace QualaZo.Tools.Cuistot.Common.Logging
{
    using System;

    public static class Constants
    {
        private static readonly int Port;

        /// <summary>
        ///     The name of the service that is being tracked.
        /// </summary>
        public const string ServiceName = "CompactLogger";

        /// <summary>
        ///     The listening port of the UDP logger.
        /// </summary>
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
