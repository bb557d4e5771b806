using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Lantedor.Memory;
using PcapReader;
using PcapReader.Headers;
using Xunit;

namespace Camera.Tests
{
    // PcapReader reading a capture file made here, over Lantedor's MemoryBufferPool as the unit simulator joins them.
    public class PcapTests
    {
        [Fact]
        public void CapturedPacketsAreRead()
        {
            string path = Path.Combine(Path.GetTempPath(), "camera-tests-" + Guid.NewGuid() + ".pcap");
            try
            {
                using (var writer = new BinaryWriter(File.Create(path)))
                {
                    writer.Write(0xa1b2c3d4u); writer.Write((ushort)2); writer.Write((ushort)4);
                    writer.Write(0); writer.Write(0u); writer.Write(65535u); writer.Write(1u);
                    WritePacket(writer, 17, new byte[] { 0x13, 0x8C, 0x17, 0x70, 0, 13, 0, 0 }, "hello");
                    WritePacket(writer, 6, new byte[] { 0x00, 0x50, 0xC0, 0x01, 0, 0, 0, 1, 0, 0, 0, 0, 0x50, 0x18, 0xFF, 0xFF, 0, 0, 0, 0 }, "GET /");
                }

                var pool = new MemoryBufferPool("PcapTests");
                var file = new PcapFile(path, pool);
                var packets = file.Packets.ToList();

                Assert.Equal(2, packets.Count);
                DataHeaders udp = packets[0].NetworkPacketHeaders;
                Assert.Equal(IpHeader.IpProtocol.UDP, udp.Protocol);
                Assert.Equal(new IPEndPoint(IPAddress.Parse("10.0.0.1"), 5004), udp.Source);
                Assert.Equal(new IPEndPoint(IPAddress.Parse("10.0.0.2"), 6000), udp.Destination);
                Assert.Equal(5, packets[0].NetworkPacketDataSize);
                Assert.Equal("hello", Encoding.ASCII.GetString(packets[0].NetworkPacketData));

                DataHeaders tcp = packets[1].NetworkPacketHeaders;
                Assert.Equal(IpHeader.IpProtocol.TCP, tcp.Protocol);
                Assert.Equal(80, tcp.Source.Port);
                Assert.Equal(49153, tcp.Destination.Port);
                Assert.Equal("GET /", Encoding.ASCII.GetString(packets[1].NetworkPacketData));
                packets.ForEach(p => p.Dispose());
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void TcpPayloadLengthIsRead()
        {
            var record = new MemoryStream();
            WritePacket(new BinaryWriter(record), 6, new byte[] { 0x00, 0x50, 0xC0, 0x01, 0, 0, 0, 1, 0, 0, 0, 0, 0x50, 0x18, 0xFF, 0xFF, 0, 0, 0, 0 }, "GET /index");
            record.Position = 0;
            var packet = new PcapPacket(new MemoryBufferPool("PcapTests"));
            packet.Read(record);

            Assert.Equal(10u, packet.NetworkPacketHeaders.DataLength);
            Assert.Equal(10, packet.NetworkPacketDataSize);
            packet.Dispose();
        }

        [Fact]
        public void TruncatedRecordIsRefused()
        {
            string path = Path.Combine(Path.GetTempPath(), "camera-tests-" + Guid.NewGuid() + ".pcap");
            try
            {
                using (var writer = new BinaryWriter(File.Create(path)))
                {
                    writer.Write(0xa1b2c3d4u); writer.Write((ushort)2); writer.Write((ushort)4);
                    writer.Write(0); writer.Write(0u); writer.Write(65535u); writer.Write(1u);
                    writer.Write(0u); writer.Write(0u); writer.Write(100u); writer.Write(100u);
                    writer.Write(new byte[10]);
                }
                var file = new PcapFile(path, new MemoryBufferPool("PcapTests"));
                Assert.Throws<InvalidDataException>(() => file.Packets.ToList());
            }
            finally
            {
                File.Delete(path);
            }
        }

        private static void WritePacket(BinaryWriter writer, byte protocol, byte[] transportHeader, string payload)
        {
            byte[] data = Encoding.ASCII.GetBytes(payload);
            int ipLength = 20 + transportHeader.Length + data.Length;
            var frame = new byte[14 + ipLength];
            frame[12] = 0x08; // IPv4
            byte[] ip = { 0x45, 0, (byte)(ipLength >> 8), (byte)ipLength, 0, 1, 0, 0, 64, protocol, 0, 0, 10, 0, 0, 1, 10, 0, 0, 2 };
            if (protocol == 6)
            {
                Array.Copy(new byte[] { 10, 0, 0, 2, 10, 0, 0, 1 }, 0, ip, 12, 8);
            }
            Array.Copy(ip, 0, frame, 14, 20);
            Array.Copy(transportHeader, 0, frame, 34, transportHeader.Length);
            Array.Copy(data, 0, frame, 34 + transportHeader.Length, data.Length);
            writer.Write(1u); writer.Write(0u); writer.Write((uint)frame.Length); writer.Write((uint)frame.Length);
            writer.Write(frame);
        }
    }
}
