/*
 * Wraps an RtpPacket so that it can be used as an IMediaBuffer, with every member forwarding to
 * that packet and no state of its own besides the reference.
 */
using Lantedor.MediaServer;
using Lantedor.Net.Streaming.Rtp;

namespace DualH264Streamer
{
    public class RtpPacketMediaBuffer: IMediaBuffer
    {

        #region Fields

        private readonly RtpPacket m_rtpPacket;

        #endregion

        #region Properties

        public byte[] Data => m_rtpPacket.Buffer.Data;

        public int DataLength => m_rtpPacket.Buffer.DataSize;

        public uint RtpTimestamp
        {
            get => m_rtpPacket.TimeStamp;
            // Setting the timestamp changes the wrapped packet itself.
            set => m_rtpPacket.TimeStamp = value;
        }

        #endregion

        #region Constructors

        public RtpPacketMediaBuffer(RtpPacket packet)
        {
            m_rtpPacket = packet;
        }

        #endregion

        #region Operations

        /// <summary>
        /// Hands release straight to the wrapped packet.
        /// </summary>
        public void Release()
        {
            m_rtpPacket.Release();
        }

        #endregion
    }
}
