/*
 * Provides a base for media sources that stream a recorded G64 archive. Each file and frame type
 * is loaded once into a process-wide cache of frames. That cache entry is shared by every source
 * naming the same file and type, such as the separate audio and video RTSP sessions of one player.
 * A source creates or finds its entry through OpenFile, IsFileLoaded or the first read of
 * MediaDescription. Derived classes then read frames by index, the frame count and the archive
 * times through the protected accessors, which require the entry to exist. MediaDescription builds
 * the SDP text once from the cached descriptor, with its framerate attribute replaced by
 * FrameRate. Each instance owns its CCR queue, one-shot timer and buffer pool, released by
 * Dispose, while cached archives stay until Cleanup.
 */
namespace Lantedor.UnitSimulator.Utilities
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;

    using Lantedor.Concurrency.Tools;
    using Lantedor.MediaServer;
    using Lantedor.Memory;
    using Lantedor.Net.Streaming.Sdp;
    using Lantedor.Video.IO;

    using Microsoft.Ccr.Core;

    /// <summary>
    /// Send a continous stream of G64 content over RTSP. The replay speed is done based on the timing between two frames.
    /// </summary>
    [SuppressMessage("Possible error", "CS0618:Some methods are being called which are marked as obsolete.", Justification = "We want the source application to use the Factory.CreateVideoSequenceCache method in the MessageDispatcher")]
    public abstract class G64OptimizedBase : IMediaSource
    {
        #region Class Members

        /// <summary>
        /// Keyed by file path followed by the frame type's text, so one file read as two frame
        /// types gives two entries, each holding only frames of its own type.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CachedArchive> s_archivesDictionary = new ConcurrentDictionary<string, CachedArchive>();
        /// <summary>
        /// Seed for m_sourceId; Interlocked.Increment returns the new value, so the first source
        /// gets 2 and every instance gets a distinct id even when built on several threads.
        /// </summary>
        private static int s_sourceIdMgr = 1;
        /// <summary> Used for internal thread synchronization. </summary>
        protected readonly object m_internalLock = new object();
        /// <summary> Buffer pool used by the source. </summary>
        protected MemoryBufferPool m_bufferPool = new MemoryBufferPool("G64MediaSourceOptimized");
        /// <summary> Key of the cached archive. </summary>
        protected readonly string m_cachedArchiveKey;
        /// <summary> Path to the G64 file. </summary>
        protected readonly string m_filePath;
        /// <summary> The frame type that is expected to be read from the G64 archive. </summary>
        protected readonly FrameType m_frameType;
        /// <summary> Required to randomize the loss rate. </summary>
        protected readonly Random m_randomNumberGenerator;
        /// <summary> The RTSP url path to this stream. </summary>
        protected readonly string m_rtspUrlPath;
        /// <summary> Source identifier. </summary>
        protected readonly int m_sourceId;
        /// <summary> Dispatcher queue to run the loop of 'frame reading/sending'. </summary>
        protected DispatcherQueue m_ccrQueue;
        /// <summary> Ccr timer used to push the RTP packets at the desired rate. </summary>
        protected ICcrTimer m_ccrTimer;
        /// <summary> Drifts that are accumulating over time since if the loop takes 199.7ms to execute instead of 200ms, every 3 iterations, it will send 2 packets per packets </summary>
        protected double m_currentDrift;
        /// <summary> Current frame playback location in the master sequence. </summary>
        protected int m_currentFrameNumber;
        /// <summary> Status of whether the file has been loaded. </summary>
        protected bool m_isFileLoaded;
        /// <summary> Dispose status indicator. </summary>
        protected bool m_disposed;
        /// <summary> Status of whether the file cannot be found at the provided request (UI issue). </summary>
        protected bool m_isFileNotFound;
        /// <summary> Running status of session. </summary>
        protected volatile bool m_isRunning;
        /// <summary> RTCP RTP Info field in SETUP response. </summary>
        protected string m_rtpInfo;
        /// <summary> RTP sequence number. </summary>
        protected ushort m_rtpSequenceNumber;
        /// <summary> RTP timestamp. </summary>
        protected uint m_rtpTimestamp;
        /// <summary>
        /// SDP text built on the first successful MediaDescription read and returned unchanged
        /// afterwards.
        /// </summary>
        private string m_sessionDescription;

        #endregion

        #region Properties

        /// <summary>Gets or sets the number of bits per sample.</summary>
        /// <value>The number of bits per sample (i.e. 16).</value>
        public override int BitsPerSample { get; set; }

        /// <summary>Gets the content base URL path on which this media source is found (i.e. /RecordingManager/kJhE5D51RGOMTBaKrjDdAA)</summary>
        /// <value>The content base URL path on which this media source is found (i.e. /RecordingManager/kJhE5D51RGOMTBaKrjDdAA).</value>
        public override string ContentBaseUrlPath
        {
            get
            {
                return m_rtspUrlPath;
            }
        }

        /// <summary>Gets or sets the sampling or frame rate.</summary>
        /// <value>The sampling or frame rate (i.e. 30fps, 16000sps).</value>
        public override int FrameRate { get; set; }

        /// <summary>
        /// Gets the media description in SDP format (i.e. video/G64:artemis).
        /// </summary>
        /// <value>Tye media description in SDP format.</value>
        public override string MediaDescription
        {
            get
            {
                // Built only once, so FrameRate must be set before the first read; later changes
                // are not reflected. If the file was missing, the field stays null and each later
                // read tries the load again.
                if (String.IsNullOrEmpty(m_sessionDescription))
                {
                    try
                    {
                        // Loads the archive into the shared cache if no source has done so yet;
                        // OpenFile also resets this source's frame position to 0.
                        if (!s_archivesDictionary.ContainsKey(m_cachedArchiveKey))
                        {
                            OpenFile(null);
                        }

                        if (s_archivesDictionary.ContainsKey(m_cachedArchiveKey))
                        {
                            // This is the cached descriptor object itself, so the framerate edit
                            // is made on the instance shared by every source with this key.
                            SessionDescriptor sdp = s_archivesDictionary[m_cachedArchiveKey].Sdp;
                            // Modify the SDP frame rate value if required
                            foreach (MediaDescriptor md in sdp.Media)
                            {
                                // Only media entries that already carry a framerate attribute are
                                // changed; none are added. Invariant culture writes plain digits,
                                // e.g. FrameRate 15 becomes "15".
                                if (md.Attributes.ContainsKey("framerate"))
                                {
                                    md.Attributes["framerate"] = FrameRate.ToString(CultureInfo.InvariantCulture);
                                }
                            }
                            m_sessionDescription = sdp.ToString();
                            m_isFileNotFound = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A missing file or directory shows one dialog per source and leaves the
                        // property returning null. The no-keyframe exception from CachedArchive,
                        // and every other error, is rethrown.
                        if (ex is System.IO.DirectoryNotFoundException || ex is System.IO.FileNotFoundException)
                        {
                            if (!m_isFileNotFound) // Do not show the error multiple times
                            {
                                m_isFileNotFound = true;
                                MessageBox.Show(String.Format("Cannot retrieve media file at path: {0}", m_filePath),
                                                "Media File Missing", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                return m_sessionDescription;
            }
        }

        /// <summary>
        /// Gets the RTP information on the current stream.
        /// </summary>
        /// <value>The RTP information on the current stream. <see cref="RtpInfoField"/>.</value>
        public override string RtpInfo
        {
            get
            {
                return m_rtpInfo;
            }
        }

        /// <summary>Gets or sets the sampling rate.</summary>
        /// <value>The sampling rate.</value>
        public override int SamplingRate { get; set; }

        #endregion

        #region Constructor & Destructor

        /// <summary>
        /// Initializes a new instance of the <see cref="G64OptimizedBase" /> class.
        /// </summary>
        /// <param name="rtspUrlPath">The RTSP URL path.</param>
        /// <param name="filePath">The file path.</param>
        /// <param name="masterDispatcher">The master dispatcher from the session this method will be the dispatcher queue of.</param>
        /// <param name="frameType">The type of stream represented by this source.</param>
        protected G64OptimizedBase(string rtspUrlPath, string filePath, Dispatcher masterDispatcher, FrameType frameType)
        {
            // Atomic so sources created on different threads never share an id, which also names
            // their dispatcher queue.
            m_sourceId = Interlocked.Increment(ref s_sourceIdMgr);
            m_rtspUrlPath = rtspUrlPath;
            m_filePath = filePath;
            // Concatenates the path with the frame type's text, e.g. path "a.g64" and
            // FrameType.Video give "a.g64Video"; sources with equal keys share one CachedArchive.
            m_cachedArchiveKey = filePath + frameType;
            m_frameType = frameType;

            // Each source gets its own queue on the master dispatcher passed in, named with the
            // source id.
            m_ccrQueue = new DispatcherQueue("G64MediaSourceOptimizedQueue #" + m_sourceId, masterDispatcher);
            m_isRunning = false;

            // A one-shot timer bound to this source's queue; it must be re-armed for every firing.
            m_ccrTimer = CcrTimer.CreateTimer(m_ccrQueue, masterDispatcher, CcrTimer.CcrTimerType.OneShot);
            m_randomNumberGenerator = new Random();
        }

        #endregion

        #region IDisposable Members and support

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Called by both the garbage collector and the Dispose() method to dispose this object.
        /// </summary>
        /// <param name="disposing">true if called by Dispose(); false if called by the garbage collector.</param>
        protected void Dispose(bool disposing)
        {
            // Runs under m_internalLock, and m_disposed turns a second call into a no-op.
            lock (m_internalLock)
            {
                if (!m_disposed)
                {
                    if (disposing)
                    {
                        if (m_isRunning)
                        {
                            // Stop is called while the timer, queue and pool still exist, before
                            // they are disposed and set to null.
                            Stop();
                        }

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

                        // The shared CachedArchive is not released here, since other sources may
                        // use the same key; Cleanup releases it.
                        if (m_bufferPool != null)
                        {
                            m_bufferPool.Dispose();
                            m_bufferPool = null;
                        }
                    }
                }
                m_disposed = true;
            }
        }

        #endregion

        #region Methods

        /// <summary> Release the resources held by this class. </summary>
        public static void Cleanup()
        {
            // Releases the frames of every cached archive, whichever source loaded it, and
            // removes its dictionary entry so a later open reads the file again.
            foreach (string key in s_archivesDictionary.Keys)
            {
                CachedArchive cachedArchive;
                if (s_archivesDictionary.TryRemove(key, out cachedArchive))
                {
                    cachedArchive.Dispose();
                }
            }
        }

        /// <summary> Calculates the drift and adds it to the base value to avoid missing packets </summary>
        /// <param name="preciseCalculation">Uncontrolled calculation without usage of the modulo</param>
        /// <returns>Milliseconds spent since last msg sent</returns>
        protected int GetAntiDriftCalculation(double preciseCalculation)
        {
            // Returns the whole milliseconds now and carries the fraction forward, adding an extra
            // millisecond each time the carry reaches 1. Example with 33.4: the first call returns
            // 33 with drift 0.4, the second 33 with 0.8, the third 34 with about 0.2, so three
            // calls total about 100 ms.
            int integerCalculation = (int)Math.Floor(preciseCalculation);
            m_currentDrift += preciseCalculation - integerCalculation;
            if (m_currentDrift >= 1)
            {
                int extraMilliseconds = (int)Math.Floor(m_currentDrift);
                integerCalculation += extraMilliseconds;
                m_currentDrift -= extraMilliseconds;
            }
            return integerCalculation;
        }

        /// <summary>
        /// Gets the frame.
        /// </summary>
        /// <param name="frameNumber">The frame number.</param>
        protected IG64ArchiveFrame GetFrame(int frameNumber)
        {
            // The indexer throws KeyNotFoundException when the archive has not been cached yet, so
            // a source must have called OpenFile first. frameNumber is a zero-based position among
            // the cached frames of this type.
            return s_archivesDictionary[m_cachedArchiveKey].GetFrame(frameNumber);
        }

        /// <summary>
        /// Gets the number of frames in the archive.
        /// </summary>
        /// <returns>The number of frames in the archive.</returns>
        protected int GetFrameCount()
        {
            // Counts only the frames of this source's frame type kept in the cache, starting at
            // the first accepted keyframe.
            return s_archivesDictionary[m_cachedArchiveKey].GetFrameCount();
        }

        /// <summary>
        /// Gets the RTP timestamp span of one pass of the archive: first to last frame, plus one frame
        /// interval (taken from the last two frames), the gap needed to restart it from scratch.
        /// </summary>
        protected uint GetLoopRtpTimeStampGap()
        {
            uint lastTimeStamp = GetFrame(GetFrameCount() - 1).RtpPackets.First().TimeStamp;
            uint lastFrameInterval = GetFrameCount() > 1 ? lastTimeStamp - GetFrame(GetFrameCount() - 2).RtpPackets.First().TimeStamp : 0;
            return lastTimeStamp - GetFrame(0).RtpPackets.First().TimeStamp + lastFrameInterval;
        }

        /// <summary>
        /// Gets the start time of the archive.
        /// </summary>
        protected DateTime? GetStartTime()
        {
            // Taken from the archive header when it was cached; null when the header has none.
            return s_archivesDictionary[m_cachedArchiveKey].StartTime;
        }

        /// <summary>
        /// Gets the end time of the archive.
        /// </summary>
        protected DateTime? GetEndTime()
        {
            return s_archivesDictionary[m_cachedArchiveKey].EndTime;
        }
        
        /// <summary>
        /// Method that safely queries whether the source file has been loaded in memory.
        /// </summary>
        /// <returns><see langword="true"/> if the file is already loaded in memory.</returns>
        protected bool IsFileLoaded()
        {
            // A positive answer is remembered, so later calls skip the dictionary lookup.
            if (m_isFileLoaded)
            {
                return true;
            }

            // Some other session may have loaded the cache, so we double check that this has not
            // been already initialized. This may happen since the player requires several RTSP
            // sessions (at least 1 for audio and 1 for video).
            if (s_archivesDictionary.ContainsKey(m_cachedArchiveKey))
            {
                m_isFileLoaded = true;
            }
            return m_isFileLoaded;
        }
        
        /// <summary> Reads file from disk or loads from cache the media file. </summary>
        /// <param name="threadContext"> Thread context required by crr. </param>
        protected void OpenFile(object threadContext)
        {
            // Double-checked loading: the first check is lock-free. The lock is on the interned
            // key, so all sources with an equal key lock the same string object. The second check
            // stops a source that waited from reading the archive again after another finished.
            // The whole archive is read while the lock is held, so sources with the same key block
            // until it is cached; other keys are not blocked.
            if (!s_archivesDictionary.ContainsKey(m_cachedArchiveKey))
            {
                lock (string.Intern(m_cachedArchiveKey))
                {
                    if (!s_archivesDictionary.ContainsKey(m_cachedArchiveKey))
                    {
                        s_archivesDictionary.TryAdd(m_cachedArchiveKey, new CachedArchive(m_filePath, m_frameType));
                        // Only the instance that created the entry sets this here; other sources
                        // learn of the entry through IsFileLoaded.
                        m_isFileLoaded = true;
                    }
                }
            }
            // The playback position returns to the first cached frame on every call, even when the
            // archive was already cached.
            m_currentFrameNumber = 0;
        }
        #endregion

        /// <summary>
        /// A cached archive consisting of a static list of a frame type of a G64 archive file.
        /// </summary>
        private class CachedArchive : IDisposable 
        {
            private bool m_isDisposed;
            /// <summary>
            /// Frames of one type in archive order, starting at the first accepted keyframe; they
            /// are owned here until Dispose.
            /// </summary>
            private readonly List<IG64ArchiveFrame> m_frames = new List<IG64ArchiveFrame>();
            private readonly DateTime? m_endTime;
            private readonly DateTime? m_startTime;
            private readonly SessionDescriptor m_sessionDescriptor;

            public DateTime? EndTime
            {
                get
                {
                    return m_endTime;
                }
            }

            public DateTime? StartTime
            {
                get
                {
                    return m_startTime;
                }
            }

            public SessionDescriptor Sdp
            {
                get
                {
                    return m_sessionDescriptor;
                }
            }
            
            /// <summary>
            /// Initializes a new instance of the <see cref="CachedArchive"/> class.
            /// </summary>
            /// <param name="filePath">The file path.</param>
            /// <param name="frameType">The type of stream represented by this source.</param>
            /// <exception cref="System.Exception">The G64 file provided does not contain any keyframes!</exception>
            public CachedArchive(string filePath, FrameType frameType)
            {
                // Reads the whole archive once. Frames are kept only from the first usable frame
                // of the requested type, and every frame that is not kept is disposed.
                using (PoollessBufferPool bufferPool = new PoollessBufferPool())
                {
                    using (IG64ArchiveReader myReader = ArchiveFile.OpenG64Archive(filePath, bufferPool))
                    {
                        // Find the first keyframe of the proper type.
                        // It will be the first element of the queue that will be assigned to the selected ssrc
                        using (IEnumerator<IG64ArchiveFrame> frameEnumerator1 = myReader.GetFrames().GetEnumerator())
                        {
                            bool isKeyFrameFound = false;
                            do
                            {
                                // For types with the Video flag the first kept frame must also be
                                // a keyframe; for other types the first frame of that type is
                                // accepted. The null checks handle the first pass, which runs
                                // before MoveNext has been called.
                                if (null != frameEnumerator1.Current
                                    && frameEnumerator1.Current.Header.FrameType == frameType
                                    && (!frameType.HasFlag(FrameType.Video) || frameEnumerator1.Current.Header.IsKeyFrame))
                                {
                                    isKeyFrameFound = true;
                                }
                                else if (null != frameEnumerator1.Current)
                                {
                                    frameEnumerator1.Current.Dispose();
                                }
                            }
                            while (!isKeyFrameFound && frameEnumerator1.MoveNext());

                            // Thrown when no frame matched, including for non-video types, even
                            // though the message speaks of keyframes.
                            if (!isKeyFrameFound || null == frameEnumerator1.Current)
                            {
                                throw new Exception(String.Format("The G64 file {0} provided does not contain any keyframes !", filePath));
                            }

                            // Add all the frames of the archive to our frame list.
                            do
                            {
                                // The second loop starts at the frame found above, which is still
                                // Current, so it is the first one added.
                                if (frameEnumerator1.Current.Header.FrameType == frameType)
                                {
                                    // Stops the kept frames' finalizers from running while they
                                    // sit in the cache; they are released only by this class's
                                    // Dispose.
                                    GC.SuppressFinalize(frameEnumerator1.Current);
                                    m_frames.Add(frameEnumerator1.Current);
                                }
                                else
                                {
                                    frameEnumerator1.Current.Dispose();
                                }
                            }
                            while (frameEnumerator1.MoveNext());

                            // Save the times in the cache for later usage
                            m_startTime = myReader.Header.StartTimeUtc;
                            // Both times come from the archive header and stay null when the
                            // header does not provide them.
                            m_endTime = myReader.Header.EndTimeUtc;

                            // Parsed once here; MediaDescription later edits this shared
                            // descriptor's framerate attribute.
                            m_sessionDescriptor = SessionDescriptor.Parse(myReader.Sdp);
                        }
                    }
                }
            }

            ///<summary>
            ///Releases the cached frames.
            ///</summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            
            private void Dispose(bool disposing)
            {
                if (!m_isDisposed)
                {
                    if (disposing)
                    {
                        // Disposes every cached frame; m_isDisposed keeps a repeated Dispose from
                        // disposing them twice.
                        m_frames.ForEach(x => x.Dispose());
                    }
                }
                m_isDisposed = true;
            }

            /// <summary>
            /// Gets the frame.
            /// </summary>
            /// <param name="index">The index.</param>
            public IG64ArchiveFrame GetFrame(int index)
            {
                // A zero-based position in m_frames; an index outside 0 to count-1 throws
                // ArgumentOutOfRangeException.
                return m_frames[index];
            }

            /// <summary>
            /// Gets the frame count.
            /// </summary>
            /// <returns>The number of frames in the source.</returns>
            public int GetFrameCount()
            {
                return m_frames.Count;
            }
        }

    }
}
