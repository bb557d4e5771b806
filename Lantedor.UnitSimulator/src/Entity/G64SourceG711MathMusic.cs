/*
 * Produces an endless G.711 µ-law audio stream of formula-generated bytes, sent as fixed-size RTP
 * packets. Start seeds random sequence and timestamp values, then calls ProcessFrame, which builds
 * and sends one packet and queues a CCR timer whose tick calls ProcessFrame again. This chain
 * continues until Stop clears m_isRunning; the next tick then sees that flag and queues nothing
 * more. Every step runs under m_internalLock, which guards the running and pending flags, the RTP
 * counters and the sample counter.
 */
namespace Lantedor.UnitSimulator.Entity
{
    using System;

    using Lantedor.Concurrency.Tools;
    using Lantedor.Memory;
    using Lantedor.Net.Streaming;
    using Lantedor.Net.Streaming.Rtp;
    using Lantedor.MediaServer;
    using Lantedor.UnitSimulator.Utilities;

    using Microsoft.Ccr.Core;

    /// <summary>
    /// Dummy streaming source producing generated G.711 audio
    /// </summary>
    internal class G64SourceG711MathMusic : IMediaSource
    {
        private readonly ICcrTimer m_ccrTimer;
        private readonly DispatcherQueue m_ccrQueue;
        private readonly MemoryBufferPool m_memoryBufferPool;
        private readonly int m_sourceId;
        private readonly string m_strRtspUri;

        /// <summary>
        /// Shared across instances and bumped with Interlocked.Increment, so each source gets its
        /// own id for its dispatcher queue name.
        /// </summary>
        private static int s_sourceIdMgr;

        #region PROPERTIES

        public override string ContentBaseUrlPath
        {
            get
            {
                return m_strRtspUri;
            }
        }

        public override string MediaDescription
        {
            get
            {
                // SDP handed to clients: an H264 video track on dynamic payload 96 and an audio
                // track on static payload 0 (PCMU), both using control "*".
                return "v=0" + Environment.NewLine
                     + "o=- 0 0 IN" + Environment.NewLine
                     + "s=IP CAMERA - Cam - 01" + Environment.NewLine
                     + "t=634684682675150000 634684687781750000" + Environment.NewLine
                     + "c=IN IP4 0.0.0.0" + Environment.NewLine
                     + "i=IP CAMERA - Cam - 01" + Environment.NewLine
                     + "m=video 0 RTP/AVP 96" + Environment.NewLine
                     + "a=control:*" + Environment.NewLine
                     + "a=rtpmap:96 H264/90000" + Environment.NewLine
                     + "a=X-compression:29 LantedorH264" + Environment.NewLine
                     + "a=X-SupportSmoothReverse:True" + Environment.NewLine
                     + "a=fmtp:96 packetization-mode=1; profile-level-id=420029; sprop-parameter-sets=Z0KADYiLQLBLQgAADhAAAr8gCAA=,aM44gA==" + Environment.NewLine
                     + "m=audio 0 RTP/AVP 0" + Environment.NewLine
                     + "a=control:*" + Environment.NewLine
                     + "a=X-compression:210 G711";
            
            }
        }

        /// <summary>
        /// Fixed at 8000 and the setter discards its value, so the timer interval computed in
        /// ProcessFrame never changes.
        /// </summary>
        public override int SamplingRate
        {
            get
            {
                return 8000;
            }
            set
            {
                
            }
        }

        public override int BitsPerSample
        {
            get
            {
                return 8;
            }
            set
            {
                
            }
        }

        #endregion

        #region PRIVATE_MEMBERS

        readonly object m_internalLock = new object();
        /// <summary>
        /// Running sample index fed to Formula; it grows by 960 per packet and keeps counting
        /// across Stop and Start.
        /// </summary>
        int m_i = 0;
        bool m_isRunning = false;
        bool m_timerPending = false;
        UInt16 m_rtpSequenceNumber = 0;
        UInt32 m_rtpTimestamp = 0;
        readonly Random m_randomNumberGenerator = new Random(Environment.TickCount);

        #endregion

        #region PUBLIC METHODS

        public G64SourceG711MathMusic(string strRtspUri, Dispatcher masterDispatcher)
        {
            m_sourceId = System.Threading.Interlocked.Increment(ref s_sourceIdMgr);
            m_strRtspUri = strRtspUri;
            m_memoryBufferPool = new MemoryBufferPool(String.Format("G64SourceG711MathMusic_{0}", strRtspUri));
            m_ccrQueue = new DispatcherQueue("G64MediaSourceQueue #" + m_sourceId, masterDispatcher);
            m_ccrTimer = CcrTimer.CreateTimer(m_ccrQueue, masterDispatcher, CcrTimer.CcrTimerType.Pooling);
        }

        public override void Dispose()
        {
            m_memoryBufferPool.Dispose();
            m_ccrTimer.Dispose();
            m_ccrQueue.Dispose();
        }

        public override void Start()
        {
            lock (m_internalLock)
            {
                // Each Start picks new random sequence and timestamp bases.
                m_rtpSequenceNumber = (UInt16)m_randomNumberGenerator.Next(0, UInt16.MaxValue);
                m_rtpTimestamp = (UInt32)m_randomNumberGenerator.Next();
                m_isRunning = true;
                // If a tick is already queued, that tick resumes the chain; calling ProcessFrame
                // here as well would start a second chain and double the rate.
                if (!m_timerPending)
                {
                    ProcessFrame();
                }
            }
        }

        public override void Stop()
        {
            lock (m_internalLock)
            {
                m_isRunning = false;
            }
        }

        #region PRIVATE METHODS

        //THE ONLY SOURCE IS NOISY MUSIC GENERATED FROM A FORMULA

        private int Formula(int t)
        {
            // Only the low 8 bits survive the byte cast at the call site, so each sample is one
            // payload byte.
            return (t >> 6 | t | t >> (t >> 16))*10 + ((t >> 11) & 7);
        }

        private void OnCcrTimer(DateTime dateTime)
        {
            lock (m_internalLock)
            {
                // Cleared before the running check, so after Stop a later Start sees no pending
                // tick and restarts the chain.
                m_timerPending = false;
                if (!m_isRunning)
                {
                    return;
                }

                ProcessFrame();
            }
        }

        private void ProcessFrame()
        {
            // Buffer holds the fixed RTP header plus 960 payload bytes; the payload is written
            // after HeaderSize.
            IBuffer memoryBuffer = m_memoryBufferPool.GetBuffer(960 + RtpPacket.FixedHeaderSizeInBytes, "G64SourceG711MathMusic");
            memoryBuffer.DataSize = 960 + RtpPacket.FixedHeaderSizeInBytes;

            var packet = new RtpPacket(memoryBuffer);
            {
                packet.Version = 2;
                packet.PayloadType = Net.Streaming.Rtp.PayloadType.ITU_T_G_711_PCM_U;
                packet.Ssrc = 0;

                packet.Sequence = m_rtpSequenceNumber;
                m_rtpSequenceNumber++;

                packet.TimeStamp = m_rtpTimestamp;
                // One timestamp tick per sample at 8000 Hz with one byte per sample, so 960 bytes
                // advance the timestamp by 960.
                m_rtpTimestamp += 960;

                for (int index = 0; index < 960; index++)
                {
                    packet.Buffer.Data[packet.HeaderSize + index] = (byte)Formula(m_i);

                    m_i++;
                }

            }

            Send(new RtpPacketMediaBuffer(packet));
           
            if (m_ccrTimer != null)
            {
                // Packet duration in ms: 960 bytes × 8000 / (8000 Hz × 8 bits) = 120 ms until the
                // next packet.
                var lateness = (int)((960 * 8000.0) / (this.SamplingRate * this.BitsPerSample));

                m_timerPending = true;
                // Marked pending before queuing so Start will not begin a parallel chain while
                // this tick waits.
                m_ccrTimer.EnqueueTimer(lateness, OnCcrTimer);
            }
        }

        #endregion

        #endregion
    }

}
