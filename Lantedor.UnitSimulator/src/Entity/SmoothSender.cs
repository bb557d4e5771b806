/*
 * Spreads the RTP packets of one frame across a time window so they go out at an even rate instead
 * of all at once. Each Send call copies the packets into pooled buffers with new sequence numbers,
 * groups them into batches, and hands one action per batch to GlobalSender. The first batch also
 * raises SendStarted. Frame windows chain through m_lastFrameEnd, and if the sender has fallen
 * behind the clock, whole frame periods are skipped and a warning is logged.
 */
#region Using directives

using Lantedor.MediaServer;
using Lantedor.Memory;
using Lantedor.Net.Streaming.Rtp;
using Lantedor.UnitSimulator.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using Lantedor.UnitSimulator.Common;

#endregion

namespace Lantedor.UnitSimulator.Entity
{
    internal class SmoothSender
    {
        //last microsoft api is 1 millisecond
        private const int SleepPrecision = 1;

        private readonly IBufferPool m_bufferPool;
        private readonly Action<IMediaBuffer> m_sendingDelegate;
        /// <summary>
        /// Starts at a random value and goes up by one for each copied packet, so the numbering
        /// carries on across frames.
        /// </summary>
        private ushort m_rtpSequenceNumber;

        /// <summary>
        /// Stored as a period, so 25 gives 40 ms. This must be set before Send, because the window
        /// arithmetic and the catch-up loop step by this period.
        /// </summary>
        public int FrameRate { set { m_framePeriod = TimeSpan.FromSeconds(1.0 / value); } }

        private TimeSpan m_framePeriod ;
        private DateTime m_lastFrameEnd;

        public event EventHandler SendStarted;
        public event EventHandler<LogArgument> LogEvent;


        public SmoothSender(IBufferPool bufferPool, Action<IMediaBuffer> sendingDelegate)
        {
            m_bufferPool = bufferPool;
            m_sendingDelegate = sendingDelegate;
            m_rtpSequenceNumber = Convert.ToUInt16(new Random().Next(0, 0xFFFF));
        }

        public void Send(IList<RtpPacket> rtpPackets, uint rtpTimestamp)
        {
            Send(rtpPackets, m_framePeriod, rtpTimestamp);
        }

        public void Send(IList<RtpPacket> rtpPackets, TimeSpan timeBeforeNextFrame, uint rtpTimestamp)
        {
            DateTime now = DateTime.UtcNow;

            // MinValue means no frame has been sent yet, so the first window starts one period
            // from now.
            if (m_lastFrameEnd == DateTime.MinValue)
            {
                m_lastFrameEnd = now + m_framePeriod;
            }

            DateTime startTime = m_lastFrameEnd;
            DateTime forcedEndTime = startTime + timeBeforeNextFrame;

            int reducedFrameCount = 0;
            // Both ends of the window move forward by whole periods until the start is no longer
            // in the past. For example, with 40 ms periods and a start 100 ms behind, this takes
            // three steps and reports three frames.
            while (startTime < now)
            {
                startTime += m_framePeriod;
                forcedEndTime += m_framePeriod;
                reducedFrameCount++;
            }

            m_lastFrameEnd = forcedEndTime;

            if (reducedFrameCount > 0)
            {
                LogEvent.Raise(this, new LogArgument(String.Format("Reduce fps by {0} frames", reducedFrameCount), LogArgumentSeverity.TimingWarning));
            }

            // The loop moves both ends by the same amount, so this is timeBeforeNextFrame in
            // milliseconds. With SleepPrecision 1, each millisecond is one step.
            int sendDuration = (int)(forcedEndTime - startTime).TotalMilliseconds;
            int maxStepsByFrame = Math.Max(sendDuration / SleepPrecision, 1);

            int packetCountEachStep;
            if (rtpPackets.Count > maxStepsByFrame)
            {
                // For example, 100 packets over 40 steps gives 3 per step, which makes 34 batches,
                // the last holding one packet.
                packetCountEachStep = (int)Math.Ceiling(rtpPackets.Count / (double)maxStepsByFrame);
            }
            else
            {
                packetCountEachStep = 1;
            }

            bool firstSend = true;
            var tasks = new List<Action>();
            for (int start = 0; start < rtpPackets.Count; )
            {
                int end = Math.Min(start + packetCountEachStep - 1, rtpPackets.Count - 1);
                List<RtpPacketMediaBuffer> packets = new List<RtpPacketMediaBuffer>(end - start + 1);
                for (int i = start; i <= end; i++)
                {
                    // start goes up together with i, so each packet is copied once and the outer
                    // loop picks up after this batch.
                    packets.Add(new RtpPacketMediaBuffer(CopyRtpPacket(rtpPackets[start], rtpTimestamp)));
                    start++;
                }

                tasks.Add(CreateAction(firstSend, packets));
                firstSend = false;
            }

            // Only the millisecond component of startTime is passed as the window start.
            GlobalSender.AddTasks(startTime.Millisecond, startTime.Millisecond + sendDuration, tasks);
        }

        private Action CreateAction(bool firstSend, List<RtpPacketMediaBuffer> packets)
        {
            Action tasks;
            if (firstSend)
            {
                tasks = () =>
                {
                    SendStarted.Raise(this, EventArgs.Empty);
                    for (int i = 0; i < packets.Count; i++)
                    {
                        m_sendingDelegate(packets[i]);
                    }
                };
            }
            else
            {
                tasks = () =>
                {
                    for (int i = 0; i < packets.Count; i++)
                    {
                        m_sendingDelegate(packets[i]);
                    }
                };
            }
            return tasks;
        }

        /// <summary>
        /// Copies the payload into a pool buffer, then sets the next sequence number and the frame
        /// timestamp.
        /// </summary>
        private RtpPacket CopyRtpPacket(RtpPacket packet, uint rtpTimestamp)
        {
            var buffer = m_bufferPool.GetBuffer(packet.Buffer.DataSize, "G64MediaSourceOptimized::SendCurrentFrame");
            buffer.DataSize = packet.Buffer.DataSize;
            Array.Copy(packet.Buffer.Data, buffer.Data, packet.Buffer.DataSize);

            //Create RTP packet
            RtpPacket rtpPacket = new RtpPacket(buffer)
            {
                Sequence = m_rtpSequenceNumber,
                TimeStamp = rtpTimestamp
            };

            m_rtpSequenceNumber++;
            return rtpPacket;
        }
    }
}
