/*
 * Turns one H.264 NAL unit into RTP packets: a unit shorter than the 1452-byte limit minus the RTP
 * header goes out whole in one packet, and a larger one is split into FU-A fragments. Each packet
 * comes from BuildPacket, which takes a buffer from the pool and fills the RTP header with this
 * converter's SSRC, a 90 kHz timestamp and the next sequence number. The sequence counter carries
 * over between calls, so units must be converted in send order. For a stream played backward the
 * counter steps down, while each unit's fragments still get ascending numbers.
 */
using System;
using Lantedor.Memory;
using Lantedor.Net.Streaming.H264;
using Lantedor.Net.Streaming.Rtp;
using System.Collections.Generic;

namespace H264Reader
{
    public class Nalu2RtpConverter
    {
        private readonly IBufferPool m_bufferPool;
        /// <summary>
        /// One generator, shared by every instance, seeds the initial sequence numbers and random
        /// SSRCs.
        /// </summary>
        private static readonly Random s_random = new Random();

        // Indicates the number of bytes in the NAL Unit header.
        private const int FirstFuHeaderSize = 1;

        // There is no need for the nri and nal type bits in following FNUs.
        // They are, however, replaced by the FU header bits.
        private const int FollowingFuHeaderSize = 2;

        /// <summary>
        /// Last sequence number handed out; ushort arithmetic wraps between 65535 and 0.
        /// </summary>
        private ushort m_previousSeqNum;
        private readonly uint m_ssrc;

        /// <summary>
        /// An ssrc of -1 picks a random nonnegative SSRC.
        /// </summary>
        public Nalu2RtpConverter(IBufferPool bufferPool, int ssrc = -1)
        {
            m_bufferPool = bufferPool;
            m_previousSeqNum = (ushort)s_random.Next(ushort.MaxValue + 1);
            if (ssrc == -1)
            {
                m_ssrc = (uint)s_random.Next();
            }
            else
            {
                m_ssrc = (uint)ssrc;
            }
        }

        /// <summary>
        /// Being an iterator, the body runs only as the result is enumerated, so the counter moves
        /// packet by packet, and the backward rewind at the end runs only if enumeration finishes.
        /// </summary>
        public IEnumerable<RtpPacket> ConvertNalu(byte[] naluData, int naluOffset, int naluSize, 
                                        DateTime frameTime,
                                        TimeSpan elapsed,
                                        bool sequenceGoesForward)
        {
            if (naluSize < 1452 - RtpPacket.FixedHeaderSizeInBytes)
            {
                RtpPacket packet = BuildPacket(naluSize, frameTime, elapsed, sequenceGoesForward ? ++m_previousSeqNum : --m_previousSeqNum);

                Buffer.BlockCopy(naluData, naluOffset, packet.Buffer.Data, RtpPacket.FixedHeaderSizeInBytes, naluSize);

                yield return packet;
            }
            else
            {
                // by definition in FU-A, the FU header includes the NAL nu type
                int payloadSize = Math.Min(naluSize, 1452 - RtpPacket.FixedHeaderSizeInBytes - FirstFuHeaderSize);

                // we should generate on first frame with nal type bits, then remaining frames with unit size equal to remaining data.
                int dataLeft = naluSize - payloadSize;
                // Total packet count n: the first fragment plus enough following fragments for the
                // rest. Example: with following capacity C and dataLeft = C + 1, n = ceil(1 +
                // (C+1)/C) = 3.
                double unitCounter = Math.Ceiling(1 + (double)dataLeft / (1452 - RtpPacket.FixedHeaderSizeInBytes - FollowingFuHeaderSize));

                if (sequenceGoesForward == false)
                {
                    // For a previous value S, stepping back n+1 and then incrementing per packet
                    // numbers the fragments S-n to S-1. Example: S = 100, n = 3 gives 97, 98, 99.
                    m_previousSeqNum -= (ushort)(unitCounter + 1);
                }

                RtpPacket packet = BuildPacket(payloadSize + FirstFuHeaderSize, frameTime, elapsed, ++m_previousSeqNum);

                Buffer.BlockCopy(naluData, naluOffset, packet.Buffer.Data, RtpPacket.FixedHeaderSizeInBytes + FirstFuHeaderSize, payloadSize);

                // Reads the NAL unit header byte just copied in, which the FU header later
                // overwrites.
                byte readCode = packet.Buffer.Data[RtpPacket.FixedHeaderSizeInBytes + 1];

                // Set the fua indicator to fuA
                byte fuIndicator = 28;        // fua  
                // Type 28 marks FU-A; the forbidden and NRI bits are carried over from the NAL
                // header.
                fuIndicator |= (byte)(readCode & (byte)0xe0);  // set nal_ref bits equal to nalu header

                FuHeader fuHeader = new FuHeader(readCode);
                fuHeader.Reserved = false;
                fuHeader.StartBit = true;
                fuHeader.EndBit = false;

                packet.Buffer.Data[RtpPacket.FixedHeaderSizeInBytes] = fuIndicator;
                // Replacing the NAL header byte here leaves the first packet with the indicator,
                // the FU header and the rest of the unit's first payloadSize bytes.
                packet.Buffer.Data[RtpPacket.FixedHeaderSizeInBytes + FirstFuHeaderSize] = (byte)fuHeader;
                yield return packet;

                int payloadSent = payloadSize;

                fuHeader.StartBit = false;

                // keep sending as following fua
                do
                {
                    // dataLeft is at least one on entry, because an oversized unit exceeds the
                    // first fragment's capacity.
                    payloadSize = Math.Min(dataLeft, 1452 - RtpPacket.FixedHeaderSizeInBytes - FollowingFuHeaderSize);
                    packet = BuildPacket(payloadSize + FollowingFuHeaderSize, frameTime, elapsed, ++m_previousSeqNum);

                    dataLeft -= payloadSize;

                    fuHeader.EndBit = (dataLeft == 0);
                    packet.Buffer.Data[RtpPacket.FixedHeaderSizeInBytes] = fuIndicator;
                    packet.Buffer.Data[RtpPacket.FixedHeaderSizeInBytes + 1] = (byte)fuHeader;

                    Buffer.BlockCopy(naluData, naluOffset + payloadSent, packet.Buffer.Data, RtpPacket.FixedHeaderSizeInBytes + FollowingFuHeaderSize, payloadSize);

                    packet.IsMarked = fuHeader.EndBit; // Set the RTP marker bit ony on the last fragmented packet

                    yield return packet;
                    payloadSent += payloadSize;
                }
                while (dataLeft > 0);

                if (sequenceGoesForward == false)
                {
                    // The counter now sits at S-1; subtracting n-1 leaves S-n, the lowest number
                    // used, so the next backward unit continues below it. Example: 99 - 2 = 97.
                    m_previousSeqNum -= (ushort)(unitCounter - 1);
                }
            }
        }

        public RtpPacket BuildPacket(int payloadSize, DateTime frameTime, TimeSpan elapsed, ushort sequence)
        {
            // Rejects payloads that would push the packet past 1452 bytes.
            if (payloadSize > 1452 - RtpPacket.FixedHeaderSizeInBytes || payloadSize < 0)
            {
                throw new ArgumentOutOfRangeException("Cannot create a RTP packet with payload size = " + payloadSize);
            }

            IBuffer buffer = m_bufferPool.GetBuffer(payloadSize + RtpPacket.FixedHeaderSizeInBytes, "H2642Rtp");

            buffer.DataSize = payloadSize + RtpPacket.FixedHeaderSizeInBytes;
            buffer.FrameTime = frameTime;

            // The timestamp uses the 90 kHz clock: 0.5 s elapsed gives 45000. The marker starts
            // cleared, and only a final fragment sets it.
            var packet = new RtpPacket(buffer)
            {
                Version = 2,
                PayloadType = PayloadType.H264,
                Ssrc = m_ssrc,
                CsrcCount = 0,
                IsExtended = false,
                IsPadded = false,
                IsMarked = false,
                ReceptionTimestamp = frameTime,
                Sequence = sequence,
                TimeStamp = (uint)(elapsed.TotalSeconds * 90000.0)
            };

            return packet;
        }
    }
}
