using System;
using System.Net;
using System.Net.Sockets;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Time
{
    /// <summary>
    /// Asks a time server (SNTP, RFC 4330, UDP port 123) for the time and, if told to, sets the clock to it.
    /// </summary>
    public class SNTPClient
    {
        private const int NtpPort = 123;
        private static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly string m_timeServer;

        public SNTPClient(string timeServer)
        {
            m_timeServer = timeServer;
        }

        /// <summary>
        /// The difference between the server's clock and this one, found by the last Connect.
        /// </summary>
        public TimeSpan LocalClockOffset { get; private set; }

        /// <summary>
        /// Asks the server for the time; sets the clock when updateSystemTime is true. Throws when the server does not answer.
        /// </summary>
        public void Connect(bool updateSystemTime, int timeoutMilliseconds = 5000)
        {
            var request = new byte[48];
            request[0] = 0x1B; // leap indicator 0, version 3, mode 3 (client)

            using (var udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = timeoutMilliseconds;
                udp.Connect(m_timeServer, NtpPort);
                var sent = DateTime.UtcNow;
                WriteTimestamp(request, 40, sent);
                udp.Send(request, request.Length);

                IPEndPoint remote = null;
                var reply = udp.Receive(ref remote);
                var received = DateTime.UtcNow;
                if (reply.Length < 48)
                {
                    throw new InvalidOperationException("Short SNTP reply from " + m_timeServer);
                }

                var serverReceived = ReadTimestamp(reply, 32);
                var serverSent = ReadTimestamp(reply, 40);
                LocalClockOffset = TimeSpan.FromTicks(((serverReceived - sent) + (serverSent - received)).Ticks / 2);
            }

            if (updateSystemTime)
            {
                Time.SetWindowsDateTime(DateTime.UtcNow + LocalClockOffset);
            }
        }

        private static DateTime ReadTimestamp(byte[] data, int offset)
        {
            ulong seconds = ((ulong)data[offset] << 24) | ((ulong)data[offset + 1] << 16) | ((ulong)data[offset + 2] << 8) | data[offset + 3];
            ulong fraction = ((ulong)data[offset + 4] << 24) | ((ulong)data[offset + 5] << 16) | ((ulong)data[offset + 6] << 8) | data[offset + 7];
            return NtpEpoch.AddTicks((long)(seconds * TimeSpan.TicksPerSecond + fraction * TimeSpan.TicksPerSecond / 0x100000000UL));
        }

        private static void WriteTimestamp(byte[] data, int offset, DateTime time)
        {
            var ticks = (time - NtpEpoch).Ticks;
            ulong seconds = (ulong)(ticks / TimeSpan.TicksPerSecond);
            ulong fraction = (ulong)(ticks % TimeSpan.TicksPerSecond) * 0x100000000UL / TimeSpan.TicksPerSecond;
            for (int i = 0; i < 4; i++)
            {
                data[offset + 3 - i] = (byte)(seconds >> (8 * i));
                data[offset + 7 - i] = (byte)(fraction >> (8 * i));
            }
        }
    }
}
