/*
 * An RTCP sender report (RFC 3550, section 6.4.1) without report blocks, as a media buffer: the
 * wall-clock time of the report as a 64-bit NTP timestamp, the RTP timestamp of the same instant
 * and the sender's packet and octet counts.
 */
using System;

namespace Lantedor.MediaServer
{
    public class SenderReportRtcpPacketMediaBuffer : IMediaBuffer
    {
        private const int PacketSize = 28;
        private static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public SenderReportRtcpPacketMediaBuffer(uint ssrc, DateTime time, uint rtpTimestamp, uint packetCount, uint octetCount)
        {
            Data = new byte[PacketSize];
            Data[0] = 0x80;                       // version 2, no padding, no report block
            Data[1] = 200;                        // SR
            Data[2] = 0;
            Data[3] = PacketSize / 4 - 1;         // length in 32-bit words minus one
            Write(4, ssrc);
            TimeSpan sinceEpoch = time.ToUniversalTime() - NtpEpoch;
            ulong seconds = (ulong)sinceEpoch.Ticks / TimeSpan.TicksPerSecond;
            ulong fraction = ((ulong)sinceEpoch.Ticks % TimeSpan.TicksPerSecond << 32) / TimeSpan.TicksPerSecond;
            Write(8, (uint)seconds);
            Write(12, (uint)fraction);
            Write(16, rtpTimestamp);
            Write(20, packetCount);
            Write(24, octetCount);
        }

        public byte[] Data { get; private set; }

        public int DataLength
        {
            get { return PacketSize; }
        }

        public void Release()
        {
        }

        private void Write(int offset, uint value)
        {
            Data[offset] = (byte)(value >> 24);
            Data[offset + 1] = (byte)(value >> 16);
            Data[offset + 2] = (byte)(value >> 8);
            Data[offset + 3] = (byte)value;
        }
    }
}
