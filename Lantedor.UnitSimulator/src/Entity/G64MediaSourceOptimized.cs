using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Lantedor.Net.Streaming;

using Lantedor.Memory;
using Lantedor.MediaServer;
using Lantedor.Concurrency.Tools;
using Lantedor.Net.Streaming.Rtp;
using Microsoft.Ccr.Core;
using Lantedor.Video.IO;
using Lantedor.UnitSimulator.Utilities;

namespace Lantedor.UnitSimulator.Entity
{
    internal class G64MediaSourceOptimized : G64OptimizedBase
    {
        protected readonly bool m_useOriginalRtpTimeStamps;
        protected uint m_rtpTimeStampGap;
        protected uint m_rtpTimeStampMultiplier;
        protected readonly object m_lock = new object();

        /// <param name="useOriginalRtpTimestamps">If true will use the rtp
        /// timestamps from the G64 file. If false, they will be recalculate based
        /// on frame rate or samples per sending</param>
        public G64MediaSourceOptimized(string rtspUrlPath, String filePath, Dispatcher masterDispatcher, FrameType frameType, bool useOriginalRtpTimestamps)
            : base(rtspUrlPath, filePath, masterDispatcher, frameType)
        {
            m_useOriginalRtpTimeStamps = useOriginalRtpTimestamps;
        }

        /// <summary>
        /// Callback called when the next data should be transmitted
        /// </summary>
        /// <param name="dateTime">The expected reception time of the event</param>
        private void OnCcrTimer(DateTime dateTime)
        {
            lock (m_internalLock)
            {
                if (m_isRunning)
                {
                    ThreadPool.QueueUserWorkItem(ProcessFrame);
                }
            }
        }

        public void DropPackets(int nbPackets)
        {
            lock (m_lock)
            {
                m_rtpSequenceNumber += (ushort)nbPackets;
            }
        }

        public override void Start()
        {
            if (!IsFileLoaded())
            {
                OpenFile(null);
            }

            while (!IsFileLoaded())
            {
                Thread.Sleep(5);
            }

            lock (m_internalLock)
            {
                // The server starts the source on each viewer's PLAY: a running source goes on for
                // the next viewer (a second frame chain would double the rate).
                if (m_isRunning)
                {
                    return;
                }

                // Get first sequence number from the number generator algorithm proposed in the RFC 3550
                m_rtpSequenceNumber = (ushort)m_randomNumberGenerator.Next(0, UInt16.MaxValue);

                // Initialize using the timestamp of our first packet
                m_rtpTimestamp = this.GetFrame(0).RtpPackets.First().TimeStamp;

                // The required gap when it is time to restart the G64 from scratch.
                m_rtpTimeStampGap = GetLoopRtpTimeStampGap();

                BuildRtpInfo();

                m_isRunning = true;

                ProcessFrame(null);
            }
        }

        public override void Stop()
        {
            lock (m_internalLock)
            {
                m_isRunning = false;
            }
        }

        private bool IsVideo()
        {
            return this.m_frameType.HasFlag(FrameType.Video);
        }

        private void NextFrame()
        {
            m_currentFrameNumber++;
            m_currentFrameNumber = m_currentFrameNumber % GetFrameCount();
        }

        private void ProcessFrame(object threadContext)
        {
            lock (m_lock)
            {
                if (this.GetFrameCount() == 0)
                    throw new Exception("Cannot find a suitable frame to send");

                int payloadSize = 1;
                if (this.GetFrame(m_currentFrameNumber).Header.FrameType == this.m_frameType)
                {
                    payloadSize = SendCurrentFrame();
                }

                NextFrame();
                SetTimerForNextFrame(payloadSize);
            }
        }

        private int SendCurrentFrame()
        {
            int payloadSize = 0;

            var rtpPackets = this.GetFrame(m_currentFrameNumber).RtpPackets;

            foreach (var rtpPacket in rtpPackets)
            {
                // If the media source has been stopped while sending frames, then
                // a temporary IBuffer may have been disposed. This generates
                // an exception that we don't want to see in the logs. Normal
                // behavior at this point.
                if (!m_isRunning)
                {
                    return payloadSize;
                }

                // If timestamps are calculated, then we need to update our value
                // We need to be careful not to modify the original frame

                var newBuffer = m_bufferPool.GetBuffer(rtpPacket.Buffer.DataSize, "G64MediaSourceOptimized::SendCurrentFrame");

                newBuffer.DataSize = rtpPacket.Buffer.DataSize;

                Array.Copy(rtpPacket.Buffer.Data, newBuffer.Data, rtpPacket.Buffer.DataSize);

                var newRtpPacket = new RtpPacket(newBuffer);
                newRtpPacket.Sequence = m_rtpSequenceNumber;
                newRtpPacket.TimeStamp = m_rtpTimestamp;

                payloadSize += newRtpPacket.PayloadSize;

                // Update our RTP packet values
                m_rtpSequenceNumber++;

                // The rtp TimeStamp is updated per send and not per packet
                // Which means each packets of the same send will have the
                // same timestamp

                // Send the packet
                base.Send(new RtpPacketMediaBuffer(newRtpPacket));
            }

            return payloadSize;
        }

        private void SetTimerForNextFrame(int payloadSize)
        {
            int timerDelay = 0;

            if (IsVideo())
            {
                if (m_useOriginalRtpTimeStamps)
                {
                    m_rtpTimestamp = this.GetFrame(m_currentFrameNumber).RtpPackets.First().TimeStamp + m_rtpTimeStampMultiplier * m_rtpTimeStampGap;

                    // Calculate the delay between each sends using the timestamp of the TCP packets containing each NAL units
                    double delay;
                    if (m_currentFrameNumber + 1 == GetFrameCount())
                    {
                        delay = (this.GetFrame(m_currentFrameNumber).RtpPackets.First().ReceptionTimestamp - this.GetFrame(m_currentFrameNumber - 1).RtpPackets.First().ReceptionTimestamp).TotalMilliseconds;
                        m_rtpTimeStampMultiplier++;
                    }
                    else
                    {
                        delay = (this.GetFrame(m_currentFrameNumber + 1).RtpPackets.First().ReceptionTimestamp - this.GetFrame(m_currentFrameNumber).RtpPackets.First().ReceptionTimestamp).TotalMilliseconds;
                    }
                    timerDelay = (int)delay;
                }
                else
                {
                    // Calculate the delay between each sends based on frame rate
                    m_rtpTimestamp += (uint)(90000d / FrameRate);
                    double frameRate = FrameRate;
                    timerDelay = GetAntiDriftCalculation(1000 / frameRate);
                }
            }
            else
            {
                // Calculate the delay between each sends based on sample rate and payload size
                m_rtpTimestamp = (uint)(m_rtpTimestamp + 8 * payloadSize / BitsPerSample);
                timerDelay = (int)(1000d * 8 * payloadSize / (SamplingRate * BitsPerSample));
            }

            // Schedule the next send
            if (m_ccrTimer != null)
                m_ccrTimer.EnqueueTimer(timerDelay, OnCcrTimer);
        }

        private void BuildRtpInfo()
        {
            m_rtpInfo = string.Format("url={0};seq={1};rtptime={2}", m_rtspUrlPath, m_rtpSequenceNumber, m_rtpTimestamp);
        }
    }
}
