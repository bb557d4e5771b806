namespace Lantedor.UnitSimulator.Entity
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Threading;

    using Lantedor.Concurrency.Tools;
    using Lantedor.Memory;
    using Lantedor.MediaServer;
    using Lantedor.Net.Streaming.Rtp;
    using Lantedor.UnitSimulator.Utilities;
    using Lantedor.UnitSimulator;
    using Microsoft.Ccr.Core;
    using Lantedor.UnitSimulator.Common;
    using Lantedor.Net.Streaming;
    using Lantedor.Video.IO;
    using Lantedor;

    /// <summary>
    /// Class that create the SmoothSender and deals with the RTP Packets to Send
    /// </summary>
    abstract class G64SmoothSource: G64OptimizedBase
    {
        /// <summary>
        /// Lock object definition
        /// </summary>
        protected readonly object m_lock;   //Named this way to avoid double locking from the child classes

        #region Internal variables
        /// <summary>
        /// Boolean to indicate if we have to use RTPtimestamps of original G64 file or not
        /// </summary>
        protected readonly bool m_useOriginalRtpTimeStamps;

        /// <summary>
        /// RTP timestamp gap between the first and the last frame of the file, added on each file repeat
        /// </summary>
        protected uint m_rtpTimeStampGap;
        protected uint m_rtpTimeStampMultiplier;
        #endregion
        #region Protected variables
        /// <summary>
        /// Increment to be used to calculate the RTP timestamp of the packets to send
        /// </summary>
        protected uint m_rtpIncrement;

        /// <summary>
        /// Smooth sender to be used to smooth out the RTP packets to send
        /// </summary>
        protected readonly SmoothSender m_smoothSender;

        private int m_frameRate;

        protected int m_SentPayloadSize;



        #endregion

        #region Properties

        /// <summary>
        /// FPS to be used for sending smooth video packets
        /// </summary>
        public override int FrameRate
        {
            get { return m_frameRate; }
            set
            {
                m_frameRate = value;
                this.m_smoothSender.FrameRate = value;
                this.m_rtpIncrement = (uint)(90000.0 / FrameRate); // FRAME RATE NOT USED FOR AUDIO ...
            }
        }
        #endregion
        #region Event for Logs
        /// <summary>
        /// Logging event to be able to log using external call back
        /// </summary>
        public event EventHandler<LogArgument> LogEvent;
        #endregion
        #region Contsructors
        /// <summary>
        /// Constructor
        /// </summary> 
        /// <param name="rtspUrlPath">rtpsUlrPath</param> 
        /// <param name="filePath">Path to the g64 file</param>
        /// <param name="masterDispatcher">dispatcher object used by smooth sender for the ccrtimer</param>
        protected G64SmoothSource(string rtspUrlPath, string filePath, Dispatcher masterDispatcher, bool useOriginalRtpTimestamps, FrameType frameType)
            : base(rtspUrlPath, filePath, masterDispatcher, frameType)
        {
            this.m_lock = new object();
            this.m_SentPayloadSize = 1;
            this.m_useOriginalRtpTimeStamps = useOriginalRtpTimestamps;
            this.m_smoothSender = new SmoothSender(m_bufferPool, Send);
            this.m_smoothSender.SendStarted += this.OnSmoothSenderOnSendStarted;
            this.m_smoothSender.LogEvent += this.OnSmoothSenderEvent;
        }
        #endregion

        private void OnSmoothSenderEvent(object sender, LogArgument e)
        {
            this.LogEvent.Raise(sender, e);
        }

        //CALLED AS SOON AS THE SSMOOTHSENDER PORT IS INITIALIZED
        private void OnSmoothSenderOnSendStarted(object sender, EventArgs eventArgs)
        {
            int timeBeforeNextFrame = ManageNextFrameTime();    //HAS TO BE CHILD FUNCTION TO MAKE THE TIME CORRECT TIME FOR THE 
            //TYPE OF OPERANDS SENT
            SendNextFrame(timeBeforeNextFrame);
        }

        /// <summary>
        /// Drop packets removing up to nbPackets packets
        /// </summary>
        /// <param name="nbPackets">Number of packets to drop</param>
        public void DropPackets(int nbPackets)
        {
            m_rtpSequenceNumber += (ushort)nbPackets;
        }

        /// <summary>
        /// start tansmitting RTP packets in smooth mode
        /// </summary>
        /// <seealso cref="Start()" />
        public override void Start()
        {
            if (!this.IsFileLoaded())
            {
                OpenFile(null);
            }

            while (!this.IsFileLoaded())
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

                this.m_rtpSequenceNumber = (ushort)this.m_randomNumberGenerator.Next(0, 65535);
                this.m_rtpTimestamp = GetFrame(0).RtpPackets.First().TimeStamp;                 //SYCN WITH THE TIMESTAMPS OF THE FIRST FRAME
                m_rtpTimeStampGap = GetLoopRtpTimeStampGap();
                BuildRtpInfo();
                this.m_isRunning = true;
                SendNextFrame(0);
            }
        }

        /// <summary>
        /// Stop transmitting RTP packets
        /// </summary>
        public override void Stop()
        {
            lock (m_internalLock)
            {
                m_isRunning = false;
            }
        }

        /// <summary>
        /// Send the AccessUnit Data thought the underlying RTP packets
        /// ( AccessUnit should be a frame )
        /// </summary>
        /// <param name="timeBeforeNextFrame">AccessUnit duration ( time elapsed before sending the next frame ) ( N.B. :  in milliseconds ) </param>
        protected void SendNextFrame(int timeBeforeNextFrame)
        {
            lock (m_lock)
            {
                if (!m_isRunning)
                {
                    return;
                }

                if (GetFrameCount() == 0)
                    throw new Exception("Cannot find a suitable frame to send");

                //MAKE SURE WE SEND THE CORRECT ACCESSUNIT AS PER THE TYPE DEFINED BY THE MEDIA SOURCE
                int framesChecked = 0;
                while (GetFrame(m_currentFrameNumber).Header.FrameType != this.m_frameType)
                {
                    if (!m_isRunning)
                    {
                        return;
                    }
                    if (++framesChecked > GetFrameCount())
                        throw new Exception("Cannot find a suitable frame to send");
                    m_currentFrameNumber++;
                    m_currentFrameNumber %= GetFrameCount();
                }

                //THE ACCESS UNIT DIFFERS FOR THE VIDEO AND AUDIO, SO WE ARE SETTING THE SENT PAYLOAD SIZE E.G. FOR AUDIO THE VALUE
                //HAS TO BE HIGH IN ORDER TO SYNCH THE BANDWIDTH USAGE ( TO BE DETERMINE BY THE CHILD CLASS)
                SetPayloadSize(GetFrame(m_currentFrameNumber).RtpPackets);

                if (timeBeforeNextFrame != 0)
                {
                    m_smoothSender.Send(GetFrame(m_currentFrameNumber).RtpPackets, TimeSpan.FromMilliseconds(timeBeforeNextFrame),
                      m_rtpTimestamp);
                    return;
                }

                m_smoothSender.Send(GetFrame(m_currentFrameNumber).RtpPackets, m_rtpTimestamp);
            }
        }

        /// <summary>
        /// Returns the time to wait before the next frame according to the original file
        /// </summary>
        /// <returns>time to wait before the next frame according to the original file</returns>
        protected int GetOriginalNextFrameTime()
        {
            m_rtpTimestamp = GetFrame(m_currentFrameNumber).RtpPackets.First().TimeStamp + m_rtpTimeStampMultiplier * m_rtpTimeStampGap;

            double timeBeforeNextFrame;

            if (m_currentFrameNumber + 1 == GetFrameCount())
            {
                //LAST ITEM OF FRAME
                timeBeforeNextFrame = (GetFrame(m_currentFrameNumber).RtpPackets.First().ReceptionTimestamp
                    - GetFrame(m_currentFrameNumber - 1).RtpPackets.First().ReceptionTimestamp).TotalMilliseconds;

                m_rtpTimeStampMultiplier ++;
            }
            else
            {
                timeBeforeNextFrame = (GetFrame(m_currentFrameNumber + 1).RtpPackets.First().ReceptionTimestamp
                    - GetFrame(m_currentFrameNumber).RtpPackets.First().ReceptionTimestamp).TotalMilliseconds;
            }

            return (int)timeBeforeNextFrame;
        }

        protected abstract int ManageNextFrameTime();

        protected abstract void SetPayloadSize(IEnumerable<RtpPacket> packets);

        /// <summary>
        /// Build RTP info for PLAY command
        /// </summary>
        private void BuildRtpInfo()
        {
            m_rtpInfo = string.Format(
                "url={0};seq={1};rtptime={2}",
                m_rtspUrlPath,
                m_rtpSequenceNumber,
                m_rtpTimestamp);
        }
    }
}
