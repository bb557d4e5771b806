/*
 * Paces packets from buffered H.264 frames onto a send callback, at a rate set by the expected
 * packets per frame and the current backlog. AddFrameToBuffer queues frames up to a limit, updates
 * a running packet average and arms a timer through PrepareTimer. Each tick in OnCcrTimer takes a
 * packet count from m_packetsToSend and pulls that many packets from the front frame. It sends
 * them outside the lock and re-arms the timer. One lock guards the frame list, the enumerator and
 * the counters between producers, ticks and Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Ccr.Core;
using Lantedor.Concurrency.Tools;
using Lantedor.Net.Streaming.Rtp;
using System.Threading;
using H264Reader;
using System.Diagnostics;

namespace H264Reader
{
    public class H264LeakyBucket : IDisposable
    {
        private static int s_sourceIdMgr; //atomic assignment 
        private readonly int m_sourceId;
        private bool m_disposed;
        private volatile bool m_isRunning;
        /// <summary>
        /// Packets per frame expected from the configured bit rate; the pacing rate never falls
        /// below it.
        /// </summary>
        private double estPktsPerFrame;
        private readonly double drainFactor;
        private readonly double safetyFactor;
        private double frameRate;
        private readonly int pktSize = 1452 - RtpPacket.FixedHeaderSizeInBytes - 1;
        private int BufferMaxFrames = 30;
        /// <summary>
        /// Shortest timer interval in milliseconds; faster rates send several packets per tick
        /// instead.
        /// </summary>
        private int MinTimer = 5;
        /// <summary>
        /// The low and high marks of the buffered counts are reset after 110 accepted frames or on
        /// every 30th refused one.
        /// </summary>
        private int maxBufferedFrames;
        private int maxBufferedPackets;
        private int processedFrames;
        private int lostFrames;
        private double nextTimer;
        private int avgFactor;
        private int maxPacketsPerTick = 15;
        private int minBufferedFrames = 30;
        private int minBufferedPackets = 1000;

        public int BufferedPackets { get; private set; }
        public int BufferedFrames { get; private set; }
        public double AvgPktsPerFrame { get; private set; }

        private Stopwatch stopwatch = new Stopwatch();

        public H264LeakyBucket(Action<RtpPacket> sendCallback, int keyFrameInterval, int bitrate, Dispatcher masterDispatcher, int frameRateNum, int frameRateDen)
        {
            m_internalLock = new object();

            SendCallback = sendCallback;

            //the payload sent to client = bitrate ((frameRateNum/frameRateDen)/8) + LantedorH264Header (2 bytes/pkt) + PPS/SPS (4 bytes x 4pkts/s) + IFrame headers (receiving 1 byte per keyFrameInterval)
            estPktsPerFrame = 1f * bitrate * frameRateNum / (8f * pktSize * frameRateDen) + 4f + (1f / keyFrameInterval);
            AvgPktsPerFrame = estPktsPerFrame;

            m_sourceId = Interlocked.Increment(ref s_sourceIdMgr);
            m_ccrQueue = new DispatcherQueue("H264LeakyBucketQueue #" + m_sourceId, masterDispatcher);
            m_ccrTimer = CcrTimer.CreateTimer(m_ccrQueue, masterDispatcher, CcrTimer.CcrTimerType.HighPrecisionCcrTimer);
            m_randomNumberGenerator = new Random();
            m_rtpSequenceNumber = (ushort)m_randomNumberGenerator.Next(0, 65535);
            drainFactor = 16;
            safetyFactor = 1.2f;
            // With a key frame every 30 frames this is 150, the weight of the running average.
            avgFactor = keyFrameInterval * 5;
            // Frames per second, because FrameRateNum/FrameRateDen is the frame duration: 1/30
            // gives 30.
            frameRate = Convert.ToDouble(frameRateDen) / Convert.ToDouble(frameRateNum);
            BufferedPackets = 0;
            BufferedFrames = 0;
            m_packetsToSend = new List<int>();
            m_frameBuffer = new List<H264Frame>();
            stopwatch.Start();
            m_isRunning = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Holds the lock the timer callback takes, so a tick never works on lists being
            // cleared; with m_isRunning false, later callbacks return at once.
            lock (m_internalLock)
            {
                if (!m_disposed)
                {
                    if (disposing)
                    {
                        if (m_isRunning)
                        {
                            m_isRunning = false;
                        }
                        stopwatch.Stop();

                        if (m_ccrTimer != null)
                        {
                            m_ccrTimer.Dispose();
                            m_ccrTimer = null;
                        }
                        if (m_ccrQueue != null)
                        {
                            m_ccrQueue.Dispose();
                            m_ccrQueue = null;
                        }
                        if (m_packetsToSend != null)
                        {
                            m_packetsToSend.Clear();
                            m_packetsToSend = null;
                        }
                        if (currentFrame != null)
                        {
                            currentFrame.Dispose();
                            currentFrame = null;
                        }
                        if (m_frameBuffer != null)
                        {
                            foreach (H264Frame frame in m_frameBuffer)
                            {
                                frame.Dispose();
                            }
                            BufferedPackets = 0;
                            BufferedFrames = 0;
                            m_frameBuffer.Clear();
                            m_frameBuffer = null;
                        }
                    }
                }

                m_disposed = true;
            }
        }

        public bool Reconfigure(int keyFrameInterval, int bitrate, int frameRateNum, int frameRateDen)
        {
            // The running average is reset to the new estimate, but buffered frames and their
            // counts stay.
            estPktsPerFrame = 1f * bitrate * frameRateNum / (8f * pktSize * frameRateDen) + 4 + (1f / keyFrameInterval);
            AvgPktsPerFrame = estPktsPerFrame;
            frameRate = Convert.ToDouble(frameRateDen) / Convert.ToDouble(frameRateNum);
            avgFactor = keyFrameInterval * 5;
            return true;
        }

        public bool AddFrameToBuffer(H264Frame frame)
        {
            // On success the bucket owns the frame and disposes it after sending; on false it is
            // not stored and stays with the caller.
            if (BufferedFrames < BufferMaxFrames)//Check buffer fullness.
            {
                lock (m_internalLock)
                {
                    if (!m_isRunning)
                    {
                        return false;
                    }
                    m_frameBuffer.Add(frame);

                    //Maintain info about buffer fullness
                    BufferedFrames = BufferedFrames + 1;
                    BufferedPackets = BufferedPackets + frame.EstPacketsTotal;

                    //Averages pkts/frame
                    AvgPktsPerFrame = ((AvgPktsPerFrame * (avgFactor - 1)) + frame.EstPacketsTotal) / avgFactor;

                    //Fire the timer
                    PrepareTimer();
                }
                processedFrames = processedFrames + 1;
                if (processedFrames >= 110)
                {
                    maxBufferedFrames = 0;
                    minBufferedFrames = 30;
                    maxBufferedPackets = 0;
                    minBufferedPackets = 1000;
                    processedFrames = 0;
                }

                if (BufferedFrames > maxBufferedFrames)
                {
                    maxBufferedFrames = BufferedFrames;
                }
                if (BufferedFrames < minBufferedFrames)
                {
                    minBufferedFrames = BufferedFrames;
                }
                if (BufferedPackets > maxBufferedPackets)
                {
                    maxBufferedPackets = BufferedPackets;
                }
                if (BufferedPackets < minBufferedPackets)
                {
                    minBufferedPackets = BufferedPackets;
                }
                return true;
            }
            else
            {
                lock (m_internalLock)
                {
                    if (!m_isRunning)
                    {
                        return false;
                    }
                    // A refused frame still enters the average and re-arms the timer, so the drain
                    // rate follows the source while full.
                    AvgPktsPerFrame = ((AvgPktsPerFrame * (avgFactor - 1)) + frame.EstPacketsTotal) / avgFactor;
                    PrepareTimer();
                }
                lostFrames = lostFrames + 1;
                if (lostFrames % 30 == 29)
                {
                    maxBufferedFrames = 0;
                    minBufferedFrames = 30;
                    maxBufferedPackets = 0;
                    minBufferedPackets = 1000;
                    processedFrames = 0;
                }
                return false;
            }

        }

        
        //called by the timer for every packet to send
        private readonly Action<RtpPacket> SendCallback;

        // Every new source has its own RTP sequence number
        private ushort m_rtpSequenceNumber;

        private readonly object m_internalLock;

        // Buffer will contain the H264 frames.
        private List<H264Frame> m_frameBuffer;

        private H264Frame currentFrame;
        private IEnumerator<RtpPacket> m_packetEnumerator;

        // Helps spead out packets over a second for lower jitter
        private List<int> m_packetsToSend;

        private DispatcherQueue m_ccrQueue;

        private ICcrTimer m_ccrTimer;

        private readonly Random m_randomNumberGenerator;

        /// <summary>
        /// Each call adds one packet count to m_packetsToSend and queues one timer callback, so
        /// calls from both AddFrameToBuffer and OnCcrTimer feed one queue.
        /// </summary>
        private bool PrepareTimer()
        {
            if (this.BufferedFrames > 0)
            {
                if (!m_isRunning)
                {
                    return false;
                }
                double rate = Math.Max(AvgPktsPerFrame, estPktsPerFrame) * safetyFactor;
                // Every 16 buffered packets add one packet per frame to the rate: at 30 fps, rate
                // 9 and 160 buffered, 1000 / (30 * 19) ≈ 1.75 ms.
                nextTimer = 1000d / ((frameRate) * ((BufferedPackets / drainFactor) + rate));
                // Reached only with a negative denominator, such as BufferedPackets below zero: it
                // sets 5 ms and 15 packets, and the else branch below adds another 1.
                if (nextTimer < 0)
                {
                    nextTimer = MinTimer;
                    m_packetsToSend.Add(maxPacketsPerTick);
                }
                // Slow rates are capped at a 10 ms tick of one packet: rate 3 at 30 fps would give
                // 1000 / 90 ≈ 11.1 ms.
                if (nextTimer > 10)
                {
                    lastLoggedCount++;
                    if (lastLogTime + 3000 < stopwatch.ElapsedMilliseconds)
                    {
                        lastLoggedCount = 0;
                        lastLogTime = stopwatch.ElapsedMilliseconds;
                    }
                    nextTimer = 10;
                    m_packetsToSend.Add(1);
                }
                //nextTimer are less than MinTimer. (nextTimer are unsupported by system).
                else if (nextTimer < MinTimer)
                {
                    // 1.75 ms gives factor ceiling(5 / 1.75) = 3, so a 5.25 ms tick with 3
                    // packets, floored below to 5 ms.
                    int factor = (int)Math.Ceiling((double)(MinTimer) / nextTimer);
                    nextTimer = factor * nextTimer;
                    m_packetsToSend.Add(factor);
                }
                else
                {
                    m_packetsToSend.Add(1);
                }

                if (m_ccrTimer != null)
                {
                    m_ccrTimer.EnqueueTimer((int)Math.Floor(nextTimer), OnCcrTimer);
                }
                return true;
            }
            return false;
        }


        /// <summary>
        /// The lock is taken only to gather counts and fetch each packet, so SendCallback runs
        /// without it.
        /// </summary>
        private void OnCcrTimer(DateTime dateTime)
        {
            int packets = 0;
            RtpPacket pkt = null;
            lock (m_internalLock)
            {
                if (!m_isRunning)
                {
                    return;
                }
                // Counts are taken from the front, and taking stops once their sum exceeds
                // maxPacketsPerTick.
                while (m_packetsToSend.Count > 0)
                {
                    packets = packets + m_packetsToSend[0];
                    m_packetsToSend.RemoveAt(0);
                    if (packets > maxPacketsPerTick)
                    {
                        break;
                    }
                }
            }

            for (int i = 0; i < packets; i++)
            {
                bool pktFound = false;

                lock (m_internalLock)
                {
                    pktFound = GetPacketFromBuffer(out pkt);
                }

                // A false result means nothing is buffered or the front frame just ran out, and
                // that slot passes unsent.
                if (pktFound && pkt != null)
                {
                    SendCallback(pkt);

                    // Since the bucket added a reference to this packet before calling the callback,
                    // we release here.
                    pkt.Release();
                }
            }
            // Re-arming keeps ticks going while frames remain; with none buffered, PrepareTimer
            // does nothing until the next frame arrives.
            lock (m_internalLock)
            {
                PrepareTimer();
            }
        }

        private long lastLogTime = 0;
        private ulong lastLoggedCount = 0;

        /// <summary>
        /// Keeps one enumerator on the front frame across calls, and is only called under
        /// m_internalLock.
        /// </summary>
        private bool GetPacketFromBuffer(out RtpPacket packet)
        {
            if (m_frameBuffer == null)
            {
                packet = null;
                return false;
            }
            if (currentFrame == null)
            {
                if (m_frameBuffer.Any())
                {
                    currentFrame = m_frameBuffer[0];
                    m_packetEnumerator = GetPacketsfromFrame(currentFrame).GetEnumerator();
                }
                if (currentFrame == null)
                {
                    packet = null;
                    return false;
                }
            }

            if (m_packetEnumerator.MoveNext())
            {
                packet = m_packetEnumerator.Current;
                return true;
            }
            else
            {
                // An exhausted front frame leaves the counters and the list, and the next call
                // starts the following frame.
                BufferedFrames = BufferedFrames - 1;
                if (BufferedPackets > 0)
                {
                    // Removes the estimate added for this frame, not the number of packets
                    // actually sent.
                    BufferedPackets = BufferedPackets - currentFrame.EstPacketsTotal;
                }
            }

            //remove the first frame in the buffer object
            m_frameBuffer.First().Dispose();
            m_frameBuffer.RemoveAt(0);

            currentFrame.Dispose();
            currentFrame = null;
            packet = null;

            return false;
        }

        private IEnumerable<RtpPacket> GetPacketsfromBuffer()
        {
            while (m_frameBuffer.Any())
            {
                var frame = m_frameBuffer.First();
                foreach (var packet in GetPacketsfromFrame(frame))
                {
                    if (this.BufferedPackets > 0)
                    {
                        this.BufferedPackets -= 1;
                    }
                    yield return packet;
                }
                this.BufferedFrames -= 1;
                frame.Dispose();
                m_frameBuffer.First().Dispose();
                m_frameBuffer.RemoveAt(0);
            }
        }

        /// <summary>
        /// Sequence numbers are stamped as packets are enumerated, so they follow send order across
        /// frames. The extra reference is released by OnCcrTimer after the callback.
        /// </summary>
        private IEnumerable<RtpPacket> GetPacketsfromFrame(H264Frame frame)
        {

            int payloadSize = 0;
            int packets = 0;
            // Frames whose header reports another type give no packets and are dropped on the next
            // fetch.
            if (frame.Header.FrameType == Lantedor.Video.IO.FrameType.RawVideo)
            {
                foreach (var pkt in frame.RtpPackets)
                {
                    pkt.Sequence = m_rtpSequenceNumber;
                    payloadSize += pkt.PayloadSize;
                    m_rtpSequenceNumber++;
                    packets++;
                    pkt.AddRef();
                    yield return pkt;
                }
            }
        }
    }
}
