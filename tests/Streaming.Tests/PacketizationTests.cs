using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using H264Reader;
using Lantedor.Memory;
using Lantedor.Net.Streaming.Rtp;
using Lantedor.Net.Streaming.Rtsp;
using Lantedor.Net.Streaming.Rtsp.Header;
using Xunit;

namespace Streaming.Tests
{
    public class PacketizationTests
    {
        private static byte[] Nal(int size, byte header)
        {
            var data = new byte[size];
            new Random(size).NextBytes(data);
            data[0] = header;
            return data;
        }

        [Fact]
        public void LargeNalIsFragmentedIntoFuAPacketsThatReassemble()
        {
            byte[] nal = Nal(4000, 0x65); // IDR slice, nal_ref_idc 3
            List<RtpPacket> packets = new Nalu2RtpConverter(new MemoryBufferPool("test"), 1234)
                .ConvertNalu(nal, 0, nal.Length, DateTime.Now, TimeSpan.FromSeconds(1), true).ToList();

            Assert.True(packets.Count > 2);
            var rebuilt = new List<byte> { (byte)((packets[0].Buffer.Data[12] & 0xE0) | (packets[0].Buffer.Data[13] & 0x1F)) };
            for (int i = 0; i < packets.Count; i++)
            {
                RtpPacket packet = packets[i];
                byte[] data = packet.Buffer.Data;
                Assert.True(packet.Buffer.DataSize <= 1452);
                Assert.Equal(28, data[12] & 0x1F);
                Assert.Equal(5, data[13] & 0x1F);
                Assert.Equal(i == 0, (data[13] & 0x80) != 0);
                Assert.Equal(i == packets.Count - 1, (data[13] & 0x40) != 0);
                Assert.Equal(i == packets.Count - 1, packet.IsMarked);
                Assert.Equal((ushort)(packets[0].Sequence + i), packet.Sequence);
                Assert.Equal(90000u, packet.TimeStamp);
                Assert.Equal(PayloadType.H264, packet.PayloadType);
                rebuilt.AddRange(data.Skip(14).Take(packet.Buffer.DataSize - 14));
            }
            Assert.Equal(nal, rebuilt.ToArray());
        }

        [Fact]
        public void SmallNalIsSentWholeInOnePacket()
        {
            byte[] nal = Nal(100, 0x67);
            RtpPacket packet = new Nalu2RtpConverter(new MemoryBufferPool("test")).ConvertNalu(nal, 0, nal.Length, DateTime.Now, TimeSpan.Zero, true).Single();
            Assert.Equal(nal, packet.Buffer.Data.Skip(RtpPacket.FixedHeaderSizeInBytes).Take(packet.PayloadSize).ToArray());
            Assert.Equal(2, packet.Version);
        }

        [Fact]
        public void PlaybackOfAFreshH264FileStartsAtItsFirstFrameStampedWithTheFileTime()
        {
            // Three frames of 20, 30 and 40 bytes, each an access unit delimiter and an IDR slice.
            List<byte[]> frames = new[] { 20, 30, 40 }.Select(size =>
            {
                byte[] frame = Enumerable.Repeat((byte)0x11, size).ToArray();
                new byte[] { 0, 0, 0, 1, 9, 0xF0, 0, 0, 1, 0x65 }.CopyTo(frame, 0);
                return frame;
            }).ToList();
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, frames.SelectMany(frame => frame).ToArray());
                using (var file = new H264File(path, new MemoryBufferPool("test"), 1, 30))
                {
                    foreach (byte[] frame in frames)
                    {
                        Assert.True(file.MoveNext());
                        Assert.Equal(frame.Length, file.Current.BytesTotal);
                        Assert.NotEqual(default(DateTime), file.Current.Header.Timestamp);
                    }
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }

    public class RtspParsingTests
    {
        private static readonly IPEndPoint From = new IPEndPoint(IPAddress.Loopback, 5000);

        [Fact]
        public void MessagesSplitAcrossReadsAndInterleavedFramesAreParsed()
        {
            byte[] stream = System.Text.Encoding.ASCII.GetBytes(
                "SETUP rtsp://127.0.0.1:8554/VideoInput/1/h264/1 RTSP/1.0\r\nCSeq: 3\r\nTransport: RTP/AVP/TCP;unicast;interleaved=0-1\r\n\r\n" +
                "$\u0001\u0000\u0003abc" +
                "SET_PARAMETER rtsp://127.0.0.1:8554/x RTSP/1.0\r\nCSeq: 4\r\nSession: 77;timeout=60\r\nContent-Length: 5\r\n\r\nhello");
            var messages = new Queue<RtspMessage>();
            byte[] pending = null;
            int offset = 0;
            foreach (int size in new[] { 40, 90, 7, stream.Length - 137 })
            {
                byte[] chunk = stream.Skip(offset).Take(size).ToArray();
                offset += size;
                Assert.True(RtspMessage.Parse(chunk, chunk.Length, ref pending, From, null, messages));
            }

            Assert.Null(pending);
            Assert.Equal(2, messages.Count);
            var setup = (RtspRequest)messages.Dequeue();
            Assert.Equal(RtspMethodTypes.SETUP, setup.Method);
            Assert.Equal("/VideoInput/1/h264/1", setup.Url.AbsolutePath);
            var transport = (RtspHeaderTransport)setup.Header.GetHeaderField("Transport");
            Assert.Equal("TCP", transport.Transport);
            Assert.Equal(0, transport.InterleavedFirst);
            var setParameter = (RtspRequest)messages.Dequeue();
            Assert.Equal("77", setParameter.Header.Session);
            Assert.Equal("hello", setParameter.Body);
        }

        [Fact]
        public void UdpTransportHeaderKeepsClientPortsAndIsWrittenBack()
        {
            RtspHeaderTransport transport = RtspHeaderTransport.Parse("RTP/AVP;unicast;client_port=5000-5001");
            Assert.Equal("UDP", transport.Transport);
            Assert.Equal(5000, transport.ClientPortRtp);
            Assert.Equal(5001, transport.ClientPortRtcp);
            Assert.Equal("RTP/AVP;unicast;client_port=5000-5001", transport.Value);
        }
    }
}
