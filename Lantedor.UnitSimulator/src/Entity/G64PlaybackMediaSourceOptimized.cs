namespace Lantedor.UnitSimulator.Entity
{
    using System;
    using System.Collections.Generic;
    using System.IO;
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

    /// <summary>
    /// Playback media source for G64 files - SUPPORTS G64 SEQUENCES
    /// </summary>
    public class G64PlaybackMediaSourceOptimized : G64OptimizedBase
    {
        /// <summary>
        /// 42 - Offset added to every RTP timestamp of the sequence
        /// </summary> 
        private const uint ANSWER_TO_THE_ULTIMATE_QUESTION = 42;

        #region Private variables
        /// <summary>
        /// Timer Port that create one timer thread.
        /// </summary>
        private Port<DateTime> TimerPort { get; set; }

        private DateTime m_currentFrameClockTime;

        private DateTime m_lastRtcpSenderReportTime;

        private uint m_octetCount;

        private uint m_packetCount;

        private int m_fileRepeat;

        private MediaPlaybackParams m_playbackParams;

        private uint m_rtpSynchronizationSource;

        private bool m_isPaused;

        private bool m_timerPending;

        public List<StorageSequence> Sequences { get; set; }

        private StorageSequence m_currentPlaybackSequence;

        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary> 
        /// <param name="rtspUrlPath">rtpsUlrPath</param> 
        /// <param name="filePath">Path to the g64 file</param>
        /// <param name="masterDispatcher">dispatcher</param>
        public G64PlaybackMediaSourceOptimized(string rtspUrlPath, string filePath, Dispatcher masterDispatcher, List<StorageSequence> mediaSourceSequences)
            : base(rtspUrlPath, filePath, masterDispatcher, FrameType.VideoIFrame)
        {
            this.Sequences = mediaSourceSequences;
            m_isPaused = false;            
        }
        #endregion

        /// <summary>
        /// OnCcrTimer
        /// </summary>
        /// <param name="dateTime"></param>
        private void OnCcrTimer(DateTime dateTime)
        {
            ThreadPool.QueueUserWorkItem(
                ProcessFrame);           
        }

        /// <summary>
        /// ProcessFrame
        /// </summary> 
        private void ProcessFrame(object context)
        {
            lock (m_internalLock)
            {
                m_timerPending = false;
                if (!m_isRunning || m_isPaused || m_currentPlaybackSequence == null)
                {
                    return;
                }

                //IN A FILE THAT COMPRISES MULTIPLE SEQUENCES, WE CHECK FOR WHETHER WE HAVE JUMPED BEYOND A SEQUENCE OR NOT. 
                //IF YES, THEN WE LOOK FOR THE NEXT SEQUENCE IN THE LIST AND COMPLETE THE PROCESSING IN THE HEAD OF THAT SEQUENCE
                try
                {   
                if ((m_playbackParams.Scale > 0 && m_currentFrameClockTime >= m_currentPlaybackSequence.EndTime.AddMilliseconds(2 * 1000.0 / FrameRate)) || //NOTE : 2 FRAMES CLOCK ADDED TO make the UI refresh even when it doesnt exist a new frame (idem for backwards)
                    (m_playbackParams.Scale < 0 && m_currentFrameClockTime <= m_currentPlaybackSequence.StartTime.AddMilliseconds(-2 * 1000.0 / FrameRate)))
                {
                    JumpToNextSequence();

                    if (m_currentPlaybackSequence == null)
                    {
                        //END OF PLAYBACK ! PAUSE THE PLAYBACK
                        m_isPaused = true;
                        return;
                    }
                }

                SendCurrentFrame();

                //SEND A RTCP SENDER REPORT IF IT'S BEEN MORE THAN 5 SECONDS
                if ((DateTime.Now - m_lastRtcpSenderReportTime).TotalSeconds >= 5.0)
                {
                    base.SendSecondary(
                        new SenderReportRtcpPacketMediaBuffer(
                            m_rtpSynchronizationSource,
                                m_currentFrameClockTime,
                                m_rtpTimestamp,
                                m_packetCount,
                                m_octetCount));

                    m_lastRtcpSenderReportTime = DateTime.Now;
                }

                if (!m_isRunning || m_isPaused || m_currentPlaybackSequence == null)
                {
                    return;
                }

                //DETERMINE THE NEXT FRAME NUMBER AND THE CURRENT FRAME CLOCK TIME
                this.NextFrame();

                double framePerSecond = m_playbackParams != null ? m_playbackParams.Speed * this.FrameRate : this.FrameRate;

                if (m_ccrTimer != null)
                {
                    m_timerPending = true;
                    m_ccrTimer.EnqueueTimer(new TimeSpan(0,0,0,0,GetAntiDriftCalculation(1000.0 / framePerSecond)),
                            new TimerTick(this.OnCcrTimer));
                }

                }
                    catch(Exception stackoverFlow)
                {
                    m_isPaused = true;
                }
            }
        }

        /// <summary>
        /// Get the next playback frame taking into account the playback scale
        /// </summary>
        private void NextFrame()
        {
            if (m_playbackParams.Scale > 0)
            {
                //PLAYBACK IN FORWARD
                //START FRAME NUKMER AND FRAME REPEAT (0)
                var startFrame = m_currentFrameNumber;
                do
                {
                    m_currentFrameNumber++;
                    m_currentFrameNumber %= GetFrameCount();
                }
                while (m_playbackParams.KeyframesOnly && !GetFrame(m_currentFrameNumber).Header.IsKeyFrame);

                if (m_currentFrameNumber < startFrame)
                {
                    m_fileRepeat++;
                }
            }
            else
            {
                //PLAYBACK BACKWARDS
                //MAKE SURE WE START AND CONTINUES TO RUN UNTIL WE FIND A KEY FRAME (WE ONLY PLAY KEY FRAMES IN REVERSE MODE)
                do
                {
                    m_currentFrameNumber--;
                    if (m_currentFrameNumber == -1)
                    {
                        if (m_fileRepeat <= 0)
                        {
                            m_currentFrameNumber = 0;
                            this.Pause();
                        }
                        else
                        {
                            m_fileRepeat--;
                            m_currentFrameNumber = GetFrameCount() - 1;
                        }
                    }
                }
                while (!m_isPaused && !GetFrame(m_currentFrameNumber).Header.IsKeyFrame);
            }

            //SET NEXT FRAME CLOCK TIME AND RTP TIMESTAMP
            m_currentFrameClockTime = ConvertFileTimeToSequenceTime(GetFrame(m_currentFrameNumber).Header.StartTime);
            m_rtpTimestamp = ConvertSequenceTimeToRtpTimestamp(m_currentFrameClockTime);
        }

        /// <summary>
        /// Sends the current playback frame's RTP packets
        /// </summary>
        /// <returns>The number of payload bytes sent</returns>
        private int SendCurrentFrame()
        {
            var byteSent = 0;
            var packets = GetFrame(m_currentFrameNumber).RtpPackets;
            foreach (var packet in packets)
            {
                if (!m_isRunning)
                {
                    return byteSent;
                }

                var buffer = m_bufferPool.GetBuffer(packet.Buffer.DataSize, "G64MediaSourceOptimized::SendCurrentFrame");
                buffer.DataSize = packet.Buffer.DataSize;
                Array.Copy(packet.Buffer.Data, buffer.Data, packet.Buffer.DataSize);

                //UPDATE PACKET
                var packetClone = new RtpPacket(buffer);
                packetClone.Ssrc = m_rtpSynchronizationSource;
                packetClone.Sequence = m_rtpSequenceNumber;
                packetClone.TimeStamp = m_rtpTimestamp;

                byteSent += packetClone.PayloadSize;
                m_rtpSequenceNumber++;
                m_packetCount++;
                m_octetCount += (uint)packet.Buffer.DataSize;

                Send(new RtpPacketMediaBuffer(packetClone));
            }

            return byteSent;
        }

        /// <summary>
        /// Pauses the transmission of playback frames
        /// </summary>
        public override void Pause()
        {
            lock (m_internalLock)
            {
                m_isPaused=true;
            }
        }

        /// <summary>
        /// Starts the transmission of playback frames
        /// </summary>
        /// <param name="playbackParams">Playback parameters for this G64 media source</param>
        public override void Start(MediaPlaybackParams playbackParams)
        {
            lock (m_internalLock)
            {
                //ATTACH UP THE FILE IF IT IS NOT ATTACHED TO. IN CASES WHERE THE FILE IS ALREADY ATTACHED TO OR IS SET FROM THE 
                //PLAYBACKMEDIASOURCE MAIN FILE, WE WONT HAVE TO DO ANYTHING. BUT IF THAT HAS NOT BEEN DONE, WE DO THAT HERE.
                if (!this.IsFileLoaded())
                {
                    OpenFile(null);
                }

                while (!this.IsFileLoaded())
                {
                    Thread.Sleep(5);
                }

                m_playbackParams = playbackParams;
                if (m_isPaused && m_isRunning && m_playbackParams.AbsoluteBegin == DateTime.MinValue)
                {
                    //resume currently paused playback at current point in time
                    Unpause();
                    return;
                }

                if (m_playbackParams.AbsoluteBegin != DateTime.MinValue)
                {
                    //seek to requested playback start time and start playback
                    Seek(m_playbackParams.AbsoluteBegin);
                }
                else if (m_currentPlaybackSequence == null)
                {
                    //no start time and nothing seeked yet: start at the beginning of the first sequence
                    Seek(Sequences[0].StartTime);
                }

                //start playback at the time that was previously seeked
                StartPlayback();
            }
        }

        /// <summary>
        /// NOT SUPPORTED: Starts the transmission of playback frames
        /// </summary>
        public override void Start()
        {
            throw new NotImplementedException("G64PlaybackMediaSource does not support Start() without playback params.");
        }

        /// <summary>
        /// Stops the transmission of playback frames
        /// </summary>
        public override void Stop()
        {
            lock (m_internalLock)
            {
                m_isRunning = false;
                m_fileRepeat = 0;
            }
        }

        /// <summary>
        /// Resume playback
        /// </summary>
        private void Unpause()
        {
            lock (m_internalLock)
            {
                this.m_rtpInfo=string.Empty;
                m_isPaused=false;
                var framePerSecond =this.m_playbackParams.Speed *FrameRate;
                m_timerPending = true;
                m_ccrTimer.EnqueueTimer(new TimeSpan(0,0,0,0,GetAntiDriftCalculation(1000.0 / framePerSecond)), new TimerTick(this.OnCcrTimer));
            }
        }

        private void JumpToNextSequence()
        {
            lock (m_internalLock)
            {
                var currentSequence = m_currentPlaybackSequence;
                m_currentPlaybackSequence = null;
                foreach (var sequence in Sequences)
                {
                    if (m_playbackParams.Scale < 0)
                    {
                        if (sequence.EndTime <= currentSequence.StartTime &&
                            (m_currentPlaybackSequence == null || sequence.EndTime > m_currentPlaybackSequence.EndTime))
                        {
                            m_currentPlaybackSequence = sequence;
                        }
                    }
                    else if (sequence.StartTime >= currentSequence.EndTime)
                    {
                        m_currentPlaybackSequence = sequence;
                        break;
                    }
                }
                if (m_currentPlaybackSequence != null)
                {
                    if (m_playbackParams.Scale < 0)
                    {
                        Seek(m_currentPlaybackSequence.EndTime);
                    }
                    else
                    {
                        m_fileRepeat = 0;
                        m_currentFrameNumber = 0;
                    }
                    m_rtpSynchronizationSource = (uint)m_randomNumberGenerator.Next();
                    m_rtpSequenceNumber = (ushort)m_randomNumberGenerator.Next(0, UInt16.MaxValue);
                    m_currentFrameClockTime = ConvertFileTimeToSequenceTime(GetFrame(m_currentFrameNumber).Header.StartTime);
                    m_rtpTimestamp = ConvertSequenceTimeToRtpTimestamp(m_currentFrameClockTime);
                    m_lastRtcpSenderReportTime = DateTime.MinValue;
                }
             }
        }

        /// <summary>
        /// Gets the next playback frame
        /// </summary>
        private void GetNextFrame(bool Backwards, bool KeyFramesOnly, DateTime fileSeekTime)
        {
            m_currentFrameNumber = 0;

            while (m_currentFrameNumber < GetFrameCount() - 1 && GetFrame(m_currentFrameNumber).Header.StartTime < fileSeekTime)
            {
                m_currentFrameNumber++;
            }
        }

        /// <summary>
        /// Seeks the commanded time
        /// </summary>
        /// <param name="seekTime">The requested absolute time</param>
        private void Seek(DateTime seekTime)
        {
            lock (m_internalLock)
            {
                m_currentPlaybackSequence = null;
                foreach (var sequence in Sequences)
                {
                    if (seekTime >= sequence.StartTime && seekTime <= sequence.EndTime)
                    {
                        m_currentPlaybackSequence = sequence;
                        break;
                    }
                }

                if (m_currentPlaybackSequence == null)
                {
                    throw new ArgumentOutOfRangeException("AbsoluteBegin", m_playbackParams.AbsoluteBegin,
                       "The specified start time is not within an existing sequence");
                }
                
                var firstTime = GetStartTime();
                var endTime = GetEndTime();
                var fileDuration = endTime - firstTime ?? TimeSpan.FromMinutes(1);

                var sequenceDuration = this.m_currentPlaybackSequence.EndTime - this.m_currentPlaybackSequence.StartTime;
                var seekRelativeTime = seekTime - this.m_currentPlaybackSequence.StartTime;

                m_fileRepeat = 0;
                if (sequenceDuration > fileDuration)
                {
                    m_fileRepeat = (int)(seekRelativeTime.TotalMilliseconds / fileDuration.TotalMilliseconds);
                    seekRelativeTime = TimeSpan.FromMilliseconds(seekRelativeTime.TotalMilliseconds % fileDuration.TotalMilliseconds);
                }

                var fileSeekTime = firstTime + seekRelativeTime ?? DateTime.MinValue;
                this.GetNextFrame(m_playbackParams.Scale < 0, m_playbackParams.KeyframesOnly, fileSeekTime);
                m_currentFrameClockTime = ConvertFileTimeToSequenceTime(GetFrame(m_currentFrameNumber).Header.StartTime);
                m_rtpTimestamp = ConvertSequenceTimeToRtpTimestamp(m_currentFrameClockTime);
                BuildRtpInfo();
            }
        }

        /// <summary>
        /// Starts playback
        /// </summary>
        private void StartPlayback()
        {
            lock (this.m_internalLock)
            {
                this.m_isRunning = true;
                this.m_isPaused = false;

                m_currentFrameClockTime = ConvertFileTimeToSequenceTime(GetFrame(m_currentFrameNumber).Header.StartTime);
                m_rtpTimestamp = ConvertSequenceTimeToRtpTimestamp(m_currentFrameClockTime);
                m_lastRtcpSenderReportTime = DateTime.Now;
                m_packetCount = 0;
                m_octetCount = 0;

                var framePerSecond = this.m_playbackParams.Speed * this.FrameRate;
                if (!m_timerPending)
                {
                    m_timerPending = true;
                    this.m_ccrTimer.EnqueueTimer(new TimeSpan(0,0,0,0,GetAntiDriftCalculation(1000.0 / framePerSecond)), 
                        new TimerTick(this.OnCcrTimer));
                }
            }
        }

        /// <summary>
        /// Converts a file time to its corresponding sequence time according to the playback speed and scaling
        /// </summary>
        /// <param name="fileTime">File time as stored in the G64 file's frame headers</param>
        /// <returns>Sequence time converted by taking the speed ratio and the number of times the file has been played back into account </returns>
        private DateTime ConvertFileTimeToSequenceTime(DateTime fileTime)
        {
            // firstFrameTime gets the time of the first frame in the G64 file
            var firstFrameTime = GetStartTime();

            // endTime gets the time of the last frame in the G64 file
            var endTime = GetEndTime();

            var fileDuration = endTime - firstFrameTime ?? TimeSpan.Zero;

            var relativeFileFrametime = fileTime - firstFrameTime;
            
            var numberTimesPlayed = TimeSpan.FromMilliseconds(m_fileRepeat * fileDuration.TotalMilliseconds);

            return m_currentPlaybackSequence.StartTime + relativeFileFrametime + numberTimesPlayed ?? m_currentPlaybackSequence.StartTime;
        }

        /// <summary>
        /// Converts a sequence time into its corresponding RTP timestamp
        /// </summary>
        /// <param name="sequenceTime">Sequence time as used by the playback engine</param>
        /// <returns>RTP timestamp corresponding to the sequence time</returns>
        private uint ConvertSequenceTimeToRtpTimestamp(DateTime sequenceTime)
        {
            return (uint)((sequenceTime - m_currentPlaybackSequence.StartTime).TotalMilliseconds * 90.0) + ANSWER_TO_THE_ULTIMATE_QUESTION;
        }

        /// <summary>
        /// Builds the RTP-Info header for this G64 media source
        /// </summary>
        private void BuildRtpInfo()
        {
            m_rtpInfo = string.Format(
                "url={0} ssrc={1};seq={2};rtptime={3}",
                m_rtspUrlPath,
                m_rtpSynchronizationSource.ToString("X"),
                m_rtpSequenceNumber,
                m_rtpTimestamp);
        }
    }

    //NOTE
    //[XX] CONTRARY TO THE INITIAL UNITSIMULATOR, THIS CLASS CAN BE USED FOR PLAYING BACK THE OPTIMIZED PLAYBACK MEDIA SOURCE
    //IN THE OPTIMIZED TARGET, THE SMOOTHSENDER IS USED INSTEAD OF THE CCRTIMER TO SEND OUT PACKETS. THIS ALLOWS FOR SMOOTHER TRANSMISSION AS THE 
    //RTP PACKETS ARE SMOOTHED OUT INSTEAD OF CREATING BURSTS.
    //[XX] IT GENERATES TWO STREAMS, ONE FOR THE VIDEO AND ANOTHER FOR THE AUDIO
    #region SMOOTH_SOURCES
    internal class G64SmoothAudioSource: G64SmoothSource
    {
        #region Properties
        /// <summary>
        /// The audio codec used
        /// </summary>
        private string AudioCodec { get; set; }
        #endregion
        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rtspUrlPath">RTSP URL</param>
        /// <param name="filePath">Path to the G64 file</param>
        /// <param name="masterDispatcher">dispatcher</param>
        public G64SmoothAudioSource(string rtspUrlPath, string filePath, Dispatcher masterDispatcher, bool useOriginalRtpTimestamps, string audioCodec)
            : base(rtspUrlPath, filePath, masterDispatcher, useOriginalRtpTimestamps, FrameType.Audio)
        {
            m_smoothSender.FrameRate = 30;
            this.AudioCodec = audioCodec;
        }
        #endregion

        /// <summary>
        /// Set the current AccessUnit total payload size
        /// </summary>
        /// <param name="packets">List of RTP packets</param>
        protected override void SetPayloadSize(IEnumerable<RtpPacket> packets)
        {
            this.m_SentPayloadSize = 0;
            foreach (var packet in packets)
            {
                this.m_SentPayloadSize += packet.PayloadSize;
            }
        }

        /// <summary>
        /// Calculate next time to send an AccessUnit
        /// </summary>
        /// <returns>Number of milliseconds to wait before sending the next AccessUnit</returns>
        protected override int ManageNextFrameTime()
        {
            m_currentFrameNumber++;
            m_currentFrameNumber %= GetFrameCount();
            int timeBeforeNextFrame;

            if (this.AudioCodec == "aac" && this.m_useOriginalRtpTimeStamps)
            {
                timeBeforeNextFrame = GetOriginalNextFrameTime();
            }
            else
            {
                this.m_rtpTimestamp += (uint)((8 * this.m_SentPayloadSize) / BitsPerSample);
                timeBeforeNextFrame = ((8000 * this.m_SentPayloadSize)) / (this.SamplingRate * BitsPerSample);
            }

            return timeBeforeNextFrame;
        }
    }

    /// <summary>
    /// Use to generate video source
    /// </summary>
    internal class G64SmoothVideoSource : G64SmoothSource
    {
        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rtspUrlPath">RTSP URL</param>
        /// <param name="filePath">Path to the G64 file</param>
        /// <param name="masterDispatcher">dispatcher</param>
        public G64SmoothVideoSource(string rtspUrlPath, string filePath, Dispatcher masterDispatcher, bool useOriginalRtpTimestamps)
            : base(rtspUrlPath, filePath, masterDispatcher, useOriginalRtpTimestamps, FrameType.VideoIFrame)
        {
        }
        #endregion

        /// <summary>
        /// Method to calculate the video source payload size
        /// </summary>
        /// <param name="packets">The RTP packets</param>
        protected override void SetPayloadSize(IEnumerable<RtpPacket> packets)
        {
            //NOT USED BY THIS CLASS , CUZ THE SMOOTH RATE SETS ON THE TIME AND NOT THE PAYLOAD SIZE, UNLIKE THE G64 SOURCE
        }

        /// <summary>
        /// Calculate next time to send an AccessUnit
        /// </summary>
        /// <returns>Number of milliseconds to wait before sending the next AccessUnit</returns>
        protected override int ManageNextFrameTime()
        {
            m_currentFrameNumber ++;
            m_currentFrameNumber %= GetFrameCount();

            int timeBeforeNextFrame = 0;

            if (m_useOriginalRtpTimeStamps)
            {
                timeBeforeNextFrame = GetOriginalNextFrameTime();
            }
            else
            {
                m_rtpTimestamp += m_rtpIncrement;
            }

            return timeBeforeNextFrame; 
        }
    }


    #endregion
}
