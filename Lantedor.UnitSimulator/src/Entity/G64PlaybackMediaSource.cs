/*
 * Streams one recorded archive file as RTP over a list of recorded time ranges (StorageSequence),
 * mapping each file frame onto the timeline of the current range and looping the file when the
 * range is longer than the file. Start opens the file, optionally seeks to the requested begin
 * time, then StartPlayback arms a CCR timer whose callback, OnCcrTimer, queues ProcessSequenceTask
 * on the thread pool. Each ProcessSequenceTask call sends one frame, advances the enumerator and
 * re-arms the timer, so playback is a chain of one-shot ticks. All mutable state is guarded by
 * m_internalLock, while the two volatile flags let OnCcrTimer drop ticks without taking the lock.
 */
namespace Lantedor.UnitSimulator.Entity
{
    using Lantedor.Concurrency.Tools;
    using Lantedor.Memory;
    using Lantedor.MediaServer;
    using Lantedor.Net.Streaming.Rtp;
    using Lantedor.Net.Streaming.Sdp;
    using Lantedor.UnitSimulator.Utilities;
    using Lantedor.Video;
    using Lantedor.Video.IO;
    using Microsoft.Ccr.Core;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// G64 media source built for the playback of a series of G64 to support gapless playback between multiple G64 files
    /// without doing a TEARDOWN and a new SETUP on the media source between files.
    /// </summary>
    public class G64PlaybackMediaSource : IMediaSource
    {
        private readonly string m_filePath;

        private readonly string m_rtspUrlPath;

        /// <summary>
        /// Unique per instance, taken from s_sourceIdMgr; it only appears in the dispatcher queue
        /// name.
        /// </summary>
        private readonly int m_sourceId;

        /// <summary>
        /// Added to every timestamp that ConvertSequenceTimeToRtpTimestamp returns, and used as the
        /// initial timestamp in OpenFile, so a range's first frame carries this value instead of
        /// zero.
        /// </summary>
        private const uint ANSWER_TO_THE_ULTIMATE_QUESTION = 42;

        /// <summary>
        /// The queue and the timer built on it drive every playback tick; Dispose releases both and
        /// sets them to null.
        /// </summary>
        private DispatcherQueue m_ccrQueue;
        private ICcrTimer m_ccrTimer;

        // For timer imprecision compensation
        private double m_currentDrift;

        // Clock time of the file
        private DateTime m_currentFrameClockTime;

        private bool m_disposed;

        /// <summary>
        /// Positioned on the frame that the next tick will send. Seek,
        /// SetEnumeratorAtBeginningOfFile and the loop restarts replace it, always calling MoveNext
        /// once so that Current is valid.
        /// </summary>
        private IEnumerator<IG64ArchiveFrame> m_frameEnumerator;

        private IG64ArchiveReader m_g64File;
        /// <summary>
        /// Both flags are volatile because OnCcrTimer reads them outside m_internalLock to discard
        /// stale ticks.
        /// </summary>
        private volatile bool m_isRunning;
        private DateTime m_lastRtcpSenderReportTime;
        private MemoryBufferPool m_memoryBufferPool;

        /// <summary>
        /// The packet and octet counters are reset only in StartPlayback and are reported in every
        /// sender report; they wrap silently as uint.
        /// </summary>
        private uint m_octetCount;

        private uint m_packetCount;

        // Playback params
        private MediaPlaybackParams m_playbackParams;

        private string m_sessionDescription;

        // RTSP Fields
        private readonly Random m_randomNumberGenerator;

        /// <summary>
        /// The SSRC, sequence number and timestamp are re-randomised by OpenFile and
        /// JumpToNextSequence, so each new range looks like a fresh RTP stream.
        /// </summary>
        private uint m_rtpSynchronizationSource;

        private uint m_rtpTimestamp;
        private ushort m_rtpSequenceNumber;

        private volatile bool m_isPaused;
        private string m_rtpInfo;

        /// <summary>
        /// The range being played; null means nothing to play, and every tick returns early in that
        /// case. ConvertFileTimeToSequenceTime and ConvertSequenceTimeToRtpTimestamp dereference
        /// it.
        /// </summary>
        private StorageSequence m_currentPlaybackSequence;

        /// <summary>
        /// Set on the first missing-file failure so the error box appears once, and cleared after
        /// the next successful SDP read.
        /// </summary>
        private bool m_isFileNotFound;

        /// <summary>
        /// Starts at 1 and Interlocked.Increment returns the new value, so the first instance gets
        /// id 2.
        /// </summary>
        private static int s_sourceIdMgr = 1;

        /// <summary>
        /// Re-entrant for the same thread, so the nested locks taken by Seek, JumpToNextSequence
        /// and the others inside Start or ProcessSequenceTask do not deadlock.
        /// </summary>
        private readonly object m_internalLock = new object();

        public override string ContentBaseUrlPath
        {
            get
            {
                return m_rtspUrlPath;
            }
        }

        /// <summary>
        /// Nominal frames per second. It sets the tick interval (multiplied by Speed), the
        /// end-of-range tolerance and the framerate attribute written into the SDP.
        /// </summary>
        public override int FrameRate { get; set; }

        public override string MediaDescription
        {
            get
            {
                // The description is built lazily and cached; a failed attempt leaves the cache
                // empty, so the next read retries.
                if (String.IsNullOrEmpty(m_sessionDescription))
                {
                    try
                    {
                        // A separate, unbuffered handle is opened only to read the SDP and is
                        // closed immediately; it is independent of m_g64File.
                        using (var file = ArchiveFile.OpenG64Archive(m_filePath, null))
                        {
                            string sdp = ((ISdpProvider)file).Sdp;

                            // Parse and update the frame rate in the SDP.
                            SessionDescriptor descriptor = SessionDescriptor.Parse(sdp);

                            // Set the media line parameters
                            foreach (MediaDescriptor media in descriptor.Media)
                            {
                                // Update the frame rate
                                if (media.Attributes.Keys.Contains("framerate"))
                                {
                                    // Only media lines that already carry a framerate attribute
                                    // are rewritten, using invariant culture so the value never
                                    // picks up a locale-specific format.
                                    media.Attributes["framerate"] = FrameRate.ToString(CultureInfo.InvariantCulture);
                                }
                            }

                            m_sessionDescription = descriptor.ToString();
                            m_isFileNotFound = false;
                        }
                    }
                    catch (DirectoryNotFoundException)
                    {
                        // Both missing-file exceptions show the same box only once; other
                        // exceptions from opening or parsing are not caught here.
                        if (!m_isFileNotFound)
                        {
                            m_isFileNotFound = true;
                            MessageBox.Show("Cannot retrieve media file at path: " + m_filePath, "Media File Missing",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    catch (FileNotFoundException)
                    {
                        if (!m_isFileNotFound)
                        {
                            m_isFileNotFound = true;
                            MessageBox.Show("Cannot retrieve media file at path: " + m_filePath, "Media File Missing",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }

                // On failure this is still the empty cache, so callers must handle a null or empty
                // description.
                return m_sessionDescription;
            }
        }

        public override string RtpInfo
        {
            get { return m_rtpInfo; }
        }

        private Port<DateTime> TimerPort { get; set; }
        public List<StorageSequence> Sequences { get; set; }

        /// <summary>
        /// Count of whole file passes already played inside the current range. Seek sets it,
        /// forward looping increments it, reverse looping decrements it, and
        /// ConvertFileTimeToSequenceTime adds that many file durations.
        /// </summary>
        private int FileRepeat { get; set; }

        /// <summary>
        /// Only builds the queue, timer and pool. The archive is opened later, by Start through
        /// OpenFile.
        /// </summary>
        public G64PlaybackMediaSource(string rtspUrlPath, string filePath, Dispatcher masterDispatcher, List<StorageSequence> mediaSourceSequences)
        {
            m_sourceId = Interlocked.Increment(ref s_sourceIdMgr);
            m_rtspUrlPath = rtspUrlPath;
            m_filePath = filePath;
            Sequences = mediaSourceSequences;
            m_ccrQueue = new DispatcherQueue("G64PlaybackMediaSourceQueue #" + m_sourceId, masterDispatcher);
            m_isRunning = false;
            m_isPaused = false;
            m_ccrTimer = CcrTimer.CreateTimer(m_ccrQueue, masterDispatcher);
            m_memoryBufferPool = new MemoryBufferPool("G64PlaybackMediaSource");
            m_randomNumberGenerator = new Random();
            FileRepeat = 0;
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs under the lock so that no tick is mid-frame while resources are released.
        /// </summary>
        private void Dispose(bool disposing)
        {
            lock (m_internalLock)
            {
                // Cleared before anything else so that ticks already queued return at their first
                // check.
                m_isRunning = false;
                if (!m_disposed)
                {
                    if (disposing)
                    {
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

                        if (m_memoryBufferPool != null)
                        {
                            m_memoryBufferPool.Dispose();
                            m_memoryBufferPool = null;
                        }

                        if (m_frameEnumerator != null)
                        {
                            m_frameEnumerator.Dispose();
                        }

                        if (m_g64File != null)
                        {
                            m_g64File.Dispose();
                            m_g64File = null;
                        }
                    }
                }

                // Marked disposed even when called with disposing false, so later calls release
                // nothing.
                m_disposed = true;
            }
        }

        /// <summary>
        /// This is the main callback of the timer. Whenever it has to send a new frame, the value of this callback will be used
        /// to read the file and send the frame. 
        /// </summary>
        private void ProcessSequenceTask(object context)
        {
            // The whole tick holds the lock, so Pause, Stop and Start wait until the current frame
            // is fully sent.
            lock (m_internalLock)
            {
                if (!m_isRunning || m_isPaused || m_currentPlaybackSequence == null)
                {
                    return;
                }

                try
                {
                    // If the current frame time is over the end time of the sequence, grab next sequence
                    // Note: 2000/framerate was used to consider the last frame as part of the sequence.
                    if ((m_playbackParams.Scale > 0 && m_currentFrameClockTime >= m_currentPlaybackSequence.EndTime.AddMilliseconds(2000.0 / FrameRate)) ||
                        (m_playbackParams.Scale < 0 && m_currentFrameClockTime <= m_currentPlaybackSequence.StartTime.AddMilliseconds(-2000.0 / FrameRate)))
                    {
                        // The tolerance is two frame periods: at 25 fps, 2000/25 = 80 ms, so a
                        // frame stamped up to 79 ms past EndTime still plays. In reverse, the same
                        // margin applies before StartTime.
                        JumpToNextSequence();
                        if (m_currentPlaybackSequence == null)
                        {
                            // No more sequence to play
                            m_isPaused = true;
                            // The timer is not re-armed here, so the chain of ticks ends until
                            // Start resumes playback.
                            return;
                        }
                    }

                    // Send frame
                    IG64ArchiveFrame currentVideoFrame = m_frameEnumerator.Current;
                    // The archived packets are restamped with this stream's SSRC, its running
                    // sequence number and the frame's timestamp, so every packet of one frame
                    // shares a timestamp.
                    foreach (RtpPacket packet in currentVideoFrame.RtpPackets)
                    {
                        // Update packet params
                        packet.Ssrc = m_rtpSynchronizationSource;
                        packet.Sequence = m_rtpSequenceNumber;
                        packet.TimeStamp = m_rtpTimestamp;
                        ++m_rtpSequenceNumber;
                        ++m_packetCount;
                        // Counts payload bytes as given by Buffer.DataSize; these feed the sender
                        // report.
                        m_octetCount += (uint)packet.Buffer.DataSize;

                        // send to every client
                        Send(new RtpPacketMediaBuffer(packet));
                    }

                    // No need to keep the frame
                    currentVideoFrame.Dispose();

                    // Send sender report every 5 seconds
                    if ((DateTime.Now - m_lastRtcpSenderReportTime).TotalSeconds >= 5)
                    {
                        // send RTCP packet
                        SendSecondary(new SenderReportRtcpPacketMediaBuffer(m_rtpSynchronizationSource, m_currentFrameClockTime, m_rtpTimestamp, m_packetCount, m_octetCount));
                        // JumpToNextSequence sets this to MinValue, so a report goes out on the
                        // first frame of each new range.
                        m_lastRtcpSenderReportTime = DateTime.Now;
                    }

                    // Check again if we need to cancel the playback active timer (since its 10ms long, this check is worth it).
                    if (!m_isRunning || m_isPaused || m_currentPlaybackSequence == null)
                    {
                        // Pause or Stop may have come from a caller's own flag write between the
                        // two checks; returning here also skips re-arming the timer.
                        return;
                    }

                    // End of file: forward play loops from the first frame and adds one file
                    // duration to the timeline; reverse play loops from the file end only while
                    // earlier passes remain; otherwise playback pauses.
                    if (!m_frameEnumerator.MoveNext())
                    {
                        if (m_playbackParams.Scale > 0)
                        {
                            // Restart the file
                            ++FileRepeat;
                            FrameSearchCriteria searchParams = new FrameSearchCriteria()
                            {
                                Backward = false,
                                StartAtKeyFrameBeforeStartTime = false,
                                KeyFramesOnly = m_playbackParams.KeyframesOnly
                            };

                            // No start time is given, so reading starts at the beginning of the
                            // file; KeyframesOnly is carried over from the playback parameters.
                            m_frameEnumerator = m_g64File.GetFrames(searchParams).GetEnumerator();
                            m_frameEnumerator.MoveNext();
                            m_currentFrameClockTime = ConvertFileTimeToSequenceTime(m_frameEnumerator.Current.Header.StartTime);
                            m_rtpTimestamp = ConvertSequenceTimeToRtpTimestamp(m_currentFrameClockTime);
                        }
                        else if (FileRepeat > 0)
                        {
                            // Restart the file
                            --FileRepeat;
                            FrameSearchCriteria searchParams = new FrameSearchCriteria()
                            {
                                Backward = true,
                                StartTime = m_g64File.Header.EndTimeUtc,
                                StartAtKeyFrameBeforeStartTime = false,
                                KeyFramesOnly = m_playbackParams.KeyframesOnly
                            };

                            m_frameEnumerator = m_g64File.GetFrames(searchParams).GetEnumerator();
                            m_frameEnumerator.MoveNext();
                            m_currentFrameClockTime = ConvertFileTimeToSequenceTime(m_frameEnumerator.Current.Header.StartTime);
                            m_rtpTimestamp = ConvertSequenceTimeToRtpTimestamp(m_currentFrameClockTime);
                        }
                        else
                        {
                            // Pause only sets the flag; the timer below is still armed, but
                            // OnCcrTimer discards that tick.
                            Pause();
                        }
                    }
                    else
                    {
                        // The timeline position comes from the next frame's own file time, so gaps
                        // in the recording carry over into the sequence time and the RTP
                        // timestamps.
                        m_currentFrameClockTime = ConvertFileTimeToSequenceTime(m_frameEnumerator.Current.Header.StartTime);
                        m_rtpTimestamp = ConvertSequenceTimeToRtpTimestamp(m_currentFrameClockTime);
                    }

                    // Calculate FPS
                    double playbackFps = m_playbackParams != null ?
                        m_playbackParams.Speed * FrameRate :
                        FrameRate;

                    // Trigger the next timer
                    if (m_ccrTimer != null)
                    {
                        // The delay for the next frame is 1000 / (Speed × FrameRate) ms. For
                        // example, Speed 2 at 25 fps gives 20 ms, with fractional parts carried
                        // over by GetAntiDriftCalculation.
                        m_ccrTimer.EnqueueTimer(TimeSpan.FromMilliseconds(GetAntiDriftCalculation(1000.0 / playbackFps)), OnCcrTimer);
                    }
                }
                catch (Exception)
                {
                    // Can not happen normally as G64 frame are self-sufficient and the reader will auto
                    // rewind to keyframe before provided time. If any of this happens, something got
                    // really.. really badly corrupted...
                    // The timer is not re-armed, so playback is marked as stopped until Start.
                    m_isRunning = false;
                }
            }
        }

        /// <summary>
        /// Called when the active timer ticks. Trigger the sequence playback in a tread pool thread.
        /// </summary>
        private void OnCcrTimer(DateTime dateTime)
        {
            // A lock-free early exit; ProcessSequenceTask repeats the check under the lock.
            if (!m_isRunning || m_isPaused || m_currentPlaybackSequence == null)
            {
                return;
            }

            // Work is moved off the timer's dispatcher thread, so the frame is read and sent on
            // the thread pool.
            ThreadPool.QueueUserWorkItem(ProcessSequenceTask);
        }

        public override void Pause()
        {
            lock (m_internalLock)
            {
                // Taking the lock means a tick already in progress finishes its frame before the
                // pause takes effect.
                m_isPaused = true;
            }
        }

        public override void Start(MediaPlaybackParams playbackParams)
        {
            lock (m_internalLock)
            {
                // Stop sets both of these to null, so the next Start reopens the file and draws a
                // new SSRC and sequence number.
                if (m_g64File == null || m_memoryBufferPool == null)
                {
                    this.OpenFile();
                }

                // Update parameters
                m_playbackParams = playbackParams;

                // A resume happens only when a running, paused stream is restarted without a begin
                // time; any begin time forces a seek and a full restart.
                if (m_isPaused && m_isRunning && m_playbackParams.AbsoluteBegin == DateTime.MinValue)
                {
                    // This is a resume from pause => restart timer from where we left off
                    Unpause();
                }
                else
                {
                    // Starting for the first time. Client will send seek data as start time
                    if (m_playbackParams.AbsoluteBegin != DateTime.MinValue)
                    {
                        // Seek throws ArgumentOutOfRangeException when the time falls in no range,
                        // and the parameters have already been replaced by then.
                        Seek(m_playbackParams.AbsoluteBegin);
                    }
                    else if (m_currentPlaybackSequence == null)
                    {
                        // No begin time and no range chosen yet: play from the first range's start.
                        Seek(Sequences[0].StartTime);
                    }

                    // StartPlayback converts times against m_currentPlaybackSequence, so a range
                    // must already be chosen, by a seek or by earlier playback.
                    this.StartPlayback();
                }
            }
        }

        public override void Start()
        {
            // Playback always needs MediaPlaybackParams, for Speed, Scale, KeyframesOnly and the
            // begin time.
            throw new NotImplementedException("G64PlaybackMediaSource does not support Start() without playback params.");
        }

        public override void Stop()
        {
            lock (m_internalLock)
            {
                // Ticks already queued see this flag and return. m_isPaused is left unchanged.
                m_isRunning = false;
                if (m_g64File != null)
                {
                    // The reader is disposed and cleared here, and the buffer pool it reads
                    // through is disposed next.
                    m_g64File.Dispose();
                    m_g64File = null;
                }

                if (m_memoryBufferPool != null)
                {
                    m_memoryBufferPool.Dispose();
                    m_memoryBufferPool = null;
                }

                if (m_frameEnumerator != null)
                {
                    m_frameEnumerator.Dispose();
                    m_frameEnumerator = null;
                }

                // Resetting the pass count means the next playback starts on the first pass unless
                // Seek sets it again.
                FileRepeat = 0;
            }
        }

        #region Playback

        private void Unpause()
        {
            lock (m_internalLock)
            {
                // Cleared because the stored position no longer describes where the resumed stream
                // continues; only Seek rebuilds it.
                m_rtpInfo = String.Empty;
                m_isPaused = false;

                // Calculate FPS
                double playbackFps = m_playbackParams.Speed * FrameRate;

                // Start timer
                m_ccrTimer.EnqueueTimer(TimeSpan.FromMilliseconds(this.GetAntiDriftCalculation(1000 / playbackFps)), OnCcrTimer);
            }
        }

        /// <summary>
        /// Called from ProcessSequenceTask when the frame time leaves the current range. It either
        /// moves to a later range (an earlier one in reverse play) or leaves
        /// m_currentPlaybackSequence null to stop playback.
        /// </summary>
        private void JumpToNextSequence()
        {
            lock (m_internalLock)
            {
                // Get current playback sequence
                StorageSequence playbackSequence = m_currentPlaybackSequence;

                // Get next playback sequence
                m_currentPlaybackSequence = null;
                // Walks Sequences in list order. Forward play takes the first entry that starts at
                // or after the end of the range just played; reverse play takes the last entry that
                // ends at or before its start.
                foreach (StorageSequence sequence in Sequences)
                {
                    if (m_playbackParams.Scale < 0)
                    {
                        if (sequence.EndTime <= playbackSequence.StartTime)
                        {
                            m_currentPlaybackSequence = sequence;
                        }
                    }
                    // Next sequence is the first one that starts after the end time of the current sequence
                    else if (sequence.StartTime >= playbackSequence.EndTime)
                    {
                        // The file always restarts at its first keyframe for the new range,
                        // whatever point inside the file the previous range reached.
                        m_currentPlaybackSequence = sequence;
                        break;
                    }
                }

                if (m_currentPlaybackSequence != null)
                {
                    // Update RTP params
                    m_rtpSynchronizationSource = (uint)m_randomNumberGenerator.Next();
                    m_rtpSequenceNumber = (ushort)m_randomNumberGenerator.Next(0, ushort.MaxValue);
                    // Passes counted in the previous range do not apply to the new one.
                    FileRepeat = 0;

                    if (m_playbackParams.Scale < 0)
                    {
                        // Reverse play enters the new range at its end.
                        Seek(m_currentPlaybackSequence.EndTime);
                    }
                    else
                    {
                        // Go to start of file
                        SetEnumeratorAtBeginningOfFile();
                        // The timestamp is derived from the frame's file time, as on every later
                        // tick.
                        m_currentFrameClockTime = ConvertFileTimeToSequenceTime(m_frameEnumerator.Current.Header.StartTime);
                        m_rtpTimestamp = ConvertSequenceTimeToRtpTimestamp(m_currentFrameClockTime);
                    }

                    // MinValue makes the elapsed-time check in ProcessSequenceTask exceed five
                    // seconds at once.
                    m_lastRtcpSenderReportTime = DateTime.MinValue;  //send RTCP report immediately after this
                }
            }
        }

        /// <summary>
        /// Maps an absolute time onto a range, then onto a pass number and an offset inside the
        /// file, and positions the enumerator there.
        /// </summary>
        private void Seek(DateTime seekTime)
        {
            lock (m_internalLock)
            {
                // Get the playback sequence associated to the requested start time
                m_currentPlaybackSequence = null;
                foreach (StorageSequence sequence in Sequences)
                {
                    // Both bounds are inclusive, and the first matching range in list order wins.
                    if ((seekTime >= sequence.StartTime) && (seekTime <= sequence.EndTime))
                    {
                        m_currentPlaybackSequence = sequence;
                        break;
                    }
                }

                if (m_currentPlaybackSequence == null)
                {
                    // Reports m_playbackParams.AbsoluteBegin even when seekTime was passed in,
                    // since Start always passes that same value.
                    throw new ArgumentOutOfRangeException("AbsoluteBegin", m_playbackParams.AbsoluteBegin,
                        "The specified start time is not within an existing sequence");
                }

                // G64 file time-span
                TimeSpan fileTimeSpan = m_g64File.Header.EndTimeUtc.HasValue && m_g64File.Header.StartTimeUtc.HasValue ?
                    m_g64File.Header.EndTimeUtc.Value - m_g64File.Header.StartTimeUtc.Value :
                    TimeSpan.FromMinutes(1);

                // Sequence time-span
                TimeSpan sequenceTimeSpan = m_currentPlaybackSequence.EndTime - m_currentPlaybackSequence.StartTime;

                // Offset watch timer at seek time (start counting from offset at new instant)
                TimeSpan offsetToTarget = seekTime - m_currentPlaybackSequence.StartTime;

                // The file is looped only when the range is longer than the file. Otherwise the
                // offset is used as is, even if it lies past the file's end.
                if (sequenceTimeSpan > fileTimeSpan)
                {
                    // Example: a 60 s file, a 10 min range and a target 150 s into the range give
                    // FileRepeat = 2 and a 30 s offset. ConvertFileTimeToSequenceTime then maps
                    // file start + 30 s back to range start + 30 s + 2 × 60 s = 150 s.
                    FileRepeat = (int)(offsetToTarget.TotalMilliseconds / fileTimeSpan.TotalMilliseconds);
                    offsetToTarget = TimeSpan.FromMilliseconds(offsetToTarget.TotalMilliseconds % fileTimeSpan.TotalMilliseconds);
                }

                // Without a file start time, the search starts at DateTime.MinValue.
                DateTime adjustedStartTime = (m_g64File.Header.StartTimeUtc.HasValue ?
                    m_g64File.Header.StartTimeUtc.Value + offsetToTarget :
                    DateTime.MinValue);

                // This reset the enumerator
                FrameSearchCriteria seekParams = new FrameSearchCriteria()
                {
                    Backward = m_playbackParams.Scale < 0 ? true : false,
                    StartTime = adjustedStartTime,
                    StartAtKeyFrameBeforeStartTime = false,
                    KeyFramesOnly = m_playbackParams.KeyframesOnly
                };

                // The reader decides which frame is returned for adjustedStartTime;
                // StartAtKeyFrameBeforeStartTime is off, so it is not asked to back up to an
                // earlier keyframe.
                m_frameEnumerator = m_g64File.GetFrames(seekParams).GetEnumerator();
                m_frameEnumerator.MoveNext();
                m_currentFrameClockTime = this.ConvertFileTimeToSequenceTime(m_frameEnumerator.Current.Header.StartTime);
                m_rtpTimestamp = ConvertSequenceTimeToRtpTimestamp(m_currentFrameClockTime);

                BuildRtpInfo();
            }
        }

        /// <summary>
        /// Resets the counters and the report clock, then arms the first tick. Later ticks are
        /// armed by ProcessSequenceTask itself.
        /// </summary>
        private void StartPlayback()
        {
            lock (m_internalLock)
            {
                m_isRunning = true;
                m_isPaused = false;
                // Recomputed from the frame the enumerator currently holds, which Seek or OpenFile
                // positioned.
                m_currentFrameClockTime = ConvertFileTimeToSequenceTime(m_frameEnumerator.Current.Header.StartTime);
                m_rtpTimestamp = ConvertSequenceTimeToRtpTimestamp(m_currentFrameClockTime);
                // Set to now, so the first sender report comes about five seconds after the start.
                m_lastRtcpSenderReportTime = DateTime.Now;
                m_packetCount = 0;
                m_octetCount = 0;

                // Calculate FPS
                double playbackFps = m_playbackParams.Speed * FrameRate;

                // Start timer
                m_ccrTimer.EnqueueTimer(TimeSpan.FromMilliseconds(this.GetAntiDriftCalculation(1000 / playbackFps)), OnCcrTimer);
            }
        }

        #region Conversions

        /// <summary>
        /// Convert the file time to the same time in the frame of the sequence
        /// </summary>
        /// <remarks>
        /// The sequence time will always progress at the same speed
        /// </remarks>
        /// <param name="fileTime"> A file time. </param>
        /// <returns> The file time expressed in the sequence time frame. </returns>
        private DateTime ConvertFileTimeToSequenceTime(DateTime fileTime)
        {
            // A zero span when the header lacks either time, so FileRepeat then adds nothing.
            TimeSpan fileTimeSpan = m_g64File.Header.EndTimeUtc.HasValue && m_g64File.Header.StartTimeUtc.HasValue ?
                m_g64File.Header.EndTimeUtc.Value - m_g64File.Header.StartTimeUtc.Value :
                TimeSpan.Zero;

            // Put the file time in the frame of the sequence
            DateTime? sequenceTimeSpan =
                m_currentPlaybackSequence.StartTime +
                (fileTime - m_g64File.Header.StartTimeUtc);

            // Make the sequence time span grow
            sequenceTimeSpan +=
                TimeSpan.FromMilliseconds(FileRepeat * fileTimeSpan.TotalMilliseconds);

            // The DateTime? arithmetic yields null when the file has no start time, and the range
            // start is then used for every frame.
            return sequenceTimeSpan.HasValue ? sequenceTimeSpan.Value : m_currentPlaybackSequence.StartTime;
        }

        private uint ConvertSequenceTimeToRtpTimestamp(DateTime sequenceTime)
        {
            // 90 ticks per millisecond, relative to the range start. Example: 2 s into the range
            // gives 2000 × 90 = 180000 plus ANSWER_TO_THE_ULTIMATE_QUESTION. The cast to uint
            // truncates, and times before the range start are not clamped.
            return (uint)((sequenceTime - m_currentPlaybackSequence.StartTime).TotalMilliseconds * 90) + ANSWER_TO_THE_ULTIMATE_QUESTION;
        }

        /// <summary>
        /// This clock has inherently a 1-16ms clock drift due to the imprecision
        /// of Windows.System.Threading. This function compensates that drift in part.
        /// </summary>
        /// <param name="preciseCalculation">The current FPS of the clock.</param>
        /// <returns>A value that has reduced clock-driftness.</returns>
        private int GetAntiDriftCalculation(double preciseCalculation)
        {
            // Keeps the whole milliseconds and saves the fraction in m_currentDrift. Example with
            // 12.5 ms: the first call returns 12 with a drift of 0.5; the second reaches a drift
            // of 1.0 and returns 13, resetting the drift to 0, so delays alternate 12, 13 and
            // average 12.5.
            int value = (int)preciseCalculation;
            m_currentDrift += preciseCalculation - value;
            // Only whole milliseconds are paid back, and the remainder below 1 stays for later
            // calls.
            if (m_currentDrift >= 1.0)
            {
                int driftFloor = (int)Math.Floor(m_currentDrift);
                value += driftFloor;
                m_currentDrift -= driftFloor;
            }

            return value;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// This method loads the G64 file in memory.
        /// </summary>
        private void OpenFile()
        {
            lock (m_internalLock)
            {
                // General RTP refresh
                m_rtpSynchronizationSource = (uint)this.m_randomNumberGenerator.Next();
                // The upper bound is exclusive, so the starting sequence number is never 65535.
                m_rtpSequenceNumber = (ushort)this.m_randomNumberGenerator.Next(0, ushort.MaxValue);
                // A reopened file starts its timestamps at this constant, matching a frame at the
                // range start.
                m_rtpTimestamp = ANSWER_TO_THE_ULTIMATE_QUESTION;

                // The old reader reference is dropped before the pool it used is disposed and
                // replaced.
                if (m_g64File != null)
                {
                    m_g64File = null;
                }

                if (m_memoryBufferPool != null)
                {
                    m_memoryBufferPool.Dispose();
                }

                m_memoryBufferPool = new MemoryBufferPool("G64MediaSource");

                // Must always be 'memory buffered' due to VoID operator behavior
                m_g64File = ArchiveFile.OpenG64Archive(m_filePath, m_memoryBufferPool);

                // Leaves Current on the first keyframe so StartPlayback has a frame to time
                // against even when no seek follows.
                this.SetEnumeratorAtBeginningOfFile();
            }
        }

        /// <summary>
        /// Seek to the first keyframe available.
        /// </summary>
        private void SetEnumeratorAtBeginningOfFile()
        {
            lock (m_internalLock)
            {
                // Get the very first values associated with this file/stream
                if (m_frameEnumerator != null)
                {
                    // The old enumerator is disposed because it is replaced.
                    m_frameEnumerator.Dispose();
                }

                // The default enumeration starts at the beginning of the file.
                m_frameEnumerator = m_g64File.GetFrames().GetEnumerator();

                bool atLeastOneFrame = m_frameEnumerator.MoveNext();

                if (!atLeastOneFrame)
                {
                    throw new Exception("The G64 file provided does not contain any video frames !");
                }

                IG64ArchiveFrame frame = m_frameEnumerator.Current;
                // Frames before the first keyframe are disposed and skipped, so decoding starts on
                // a keyframe. The file is rejected if it has no frames or no keyframe.
                while (!frame.Header.IsKeyFrame)
                {
                    frame.Dispose();
                    if (m_frameEnumerator.MoveNext())
                    {
                        frame = m_frameEnumerator.Current;
                    }
                    else
                    {
                        throw new Exception("The G64 file provided does not contain any keyframes !");
                    }
                }
            }
        }

        /// <summary>
        /// Builds the RTP-Info value from the current SSRC in uppercase hex, sequence number and
        /// timestamp (SSRC 255 becomes "FF"). Only Seek calls it, so the value matches the seek
        /// position until Unpause clears it.
        /// </summary>
        private void BuildRtpInfo()
        {
            // https://tools.ietf.org/html/rfc7826#section-19.1
            // https://tools.ietf.org/html/rfc7826#section-18.46
            m_rtpInfo = string.Format("url={0} ssrc={1};seq={2};rtptime={3}", m_rtspUrlPath,
                m_rtpSynchronizationSource.ToString("X"), m_rtpSequenceNumber, m_rtpTimestamp);
        }

        #endregion

        #endregion
    }
}
