/*
 * Replays a recorded H.264 file as a live RTP video stream, pacing frames by the recording's
 * elapsed times or by a fixed frame rate. Start rewinds the file, records a timing reference and
 * queues ProcessFrameTask on the thread pool. Each run passes the current frame to the leaky
 * bucket (or sends its packets directly), advances the reader and calls PrepareNextFrame.
 * PrepareNextFrame enqueues a CCR timer whose callback queues the next ProcessFrameTask. Packets
 * reach Send through SendPacketCallback or SendCurrentFrame, and the reader, timing fields and RTP
 * counters are only touched under m_internalLock.
 */
namespace Lantedor.UnitSimulator.Entity
{
    #region Using Directives

    using System;
    using System.IO;
    using System.Threading;
    using System.Diagnostics;
    using System.Xml.Linq;

    using Microsoft.Ccr.Core;

    using Lantedor.Net;
    using Lantedor.Memory;
    using Lantedor.UnitSimulator.Utilities;
    using Lantedor.Video.IO;
    using Lantedor.Concurrency.Tools;
    using Lantedor.UnitSimulator.Common;

    using Lantedor.MediaServer;
    #endregion

    public class H264VideoSource : IMediaSource, IDisposable
    {
        private readonly string m_filePath;
        private readonly string m_rtspUrlPath;
        private readonly int m_sourceId;

        /// <summary>
        /// Lower bound in milliseconds for every delay chosen by PrepareNextFrame, and the delay
        /// used after the playback clock is rebased.
        /// </summary>
        private const int MinTimer = 10;

        /// <summary>
        /// Incremented to obtain unique source Ids
        /// </summary>
        private static int s_sourceIdMgr;

        private DispatcherQueue m_ccrQueue;

        private ICcrTimer m_ccrTimer;

        /// <summary>
        /// Fractional remainder carried from one GetAntiDriftCalculation call to the next.
        /// </summary>
        private double m_currentDrift;

        /// <summary>
        /// Whether we've been disposed.
        /// </summary>
        private bool m_disposed;

        /// <summary>
        /// Since we possibly endup with non multipled framerates, instead of being IH264FrameEnumerator, we need to have a H264 File
        /// with the ability to read a keyframe forward and backwards, to to adjust.
        /// </summary>
        private H264Reader.IH264FrameSource m_h264File;

        /// <summary>
        /// Whether we are currently running (i.e., streaming) or not.
        /// </summary>
        private volatile bool m_isRunning;

        /// <summary>
        /// Incremented on every Start; frame tasks and timer calls of an earlier run are ignored.
        /// </summary>
        private int m_runGeneration;

        /// <summary>
        /// Owns the buffers the H.264 reader fills; OpenFile replaces it whenever the file is
        /// reopened.
        /// </summary>
        private MemoryBufferPool m_memoryBufferPool;

        private string m_sessionDescription;

        // Random number generator
        private readonly Random m_randomNumberGenerator;

        /// <summary>
        /// RTP timestamp. The precision/scale of the timestamp is dependent on the encoding of the stream. 
        /// </summary>
        private uint m_rtpTimestamp;

        /// <summary>
        /// RTP sequence number. 
        /// </summary>
        private ushort m_rtpSequenceNumber;

        /// <summary>
        /// RTP information for RTSP response
        /// </summary>
        private string m_rtpInfo;

        /// <summary>
        /// Serialises the thread-pool frame task, Start, Stop and Dispose over the reader, the
        /// timing fields and the RTP counters.
        /// </summary>
        readonly object m_internalLock;

        private readonly FrameType m_frameType;

        /// <summary>
        /// If true, then it uses the timestamps of Rtp packets, else uses a timer clock
        /// </summary>
        protected readonly bool UseOriginalRtpTimeStamps;

        /// <summary>
        /// Set once, on the first rewind after the initial start, to the RTP elapsed value at that
        /// point minus the first frame's RTP timestamp.
        /// </summary>
        protected uint RtpTimeStampGap;

        private uint m_firstRtpTimeStamp;
        /// <summary>
        /// Stopwatch reading in milliseconds that matches elapsed time zero in the recording;
        /// PrepareNextFrame measures progress against it and may move it forward.
        /// </summary>
        private long m_firstReferenceTimerMilliseconds;

        private DateTime m_firstFrameTime;

        /// <summary>
        /// Counts rewinds made after the initial start.
        /// </summary>
        private uint m_rtpTimeStampMultiplier;

        /// <summary>
        /// Started in the constructor; all pacing is measured from its ElapsedMilliseconds.
        /// </summary>
        private Stopwatch stopwatch = new Stopwatch();

        /// <summary>
        /// Frames processed since Start; it drives the target time when recorded timestamps are not
        /// used.
        /// </summary>
        long imageNumber;

        public override string MediaDescription
        {
            get
            {
                // Rebuilt on every read so the a=X-FrameRate line reflects the current FrameRate;
                // the rtpmap line declares payload type 96 as H.264 with a 90000 Hz clock.
                m_sessionDescription =
                      "v=0" + Environment.NewLine + "o=- 0 0 IN" + Environment.NewLine
                    + "s=IP CAMERA - Cam - 01" + Environment.NewLine
                    + "t=0 0" + Environment.NewLine
                    + "c=IN IP4 0.0.0.0" + Environment.NewLine
                    + "i=IP CAMERA - Cam - 01" + Environment.NewLine
                    + "m=video 0 RTP/AVP 96" + Environment.NewLine
                    + "a=control:*" + Environment.NewLine
                    + "a=rtpmap:96 H264/90000" + Environment.NewLine
                    + "a=X-FrameRate:" + FrameRate + Environment.NewLine
                    + "a=X-EncryptedStream:false" + Environment.NewLine 
                    + "a=X-SupportSmoothReverse:False" + Environment.NewLine
                    + "a=X-compression:29 LantedorH264" + Environment.NewLine 
                    + "a=fmtp:96 packetization-mode=1; profile-level-id=420029; sprop-parameter-sets=Z0KAKNoBQB5E,aM44gA==";
                    
                    
                return m_sessionDescription;
            }
        }

        public override string ContentBaseUrlPath
        {
            get
            {
                return m_rtspUrlPath;
            }
        }

        /// <summary>
        /// Set to 30 in the constructor and used by the reader, the leaky bucket, fixed-rate pacing
        /// and the delay bounds in PrepareNextFrame. Setting it later (the unit's configured rate)
        /// reopens the reader and re-rates the bucket, so the frame times follow it.
        /// </summary>
        public override int FrameRate
        {
            get { return m_frameRate; }
            set
            {
                lock (m_internalLock)
                {
                    m_frameRate = value;
                    if (m_h264File != null)
                    {
                        OpenFile();
                        LeakyBucket.Reconfigure(m_h264File.GetKeyFrameInterval(), m_h264File.GetBitRate(), 1, value);
                        if (m_isRunning)
                        {
                            SetEnumeratorAtBeginningOfFile(true);
                        }
                    }
                }
            }
        }

        private int m_frameRate;

        public override int SamplingRate { get; set; }
        public override int BitsPerSample { get; set; }
        public override string RtpInfo { get { return m_rtpInfo; } }

        #region Construction, termination

        /// <summary>
        /// Constructor
        /// </summary>
        public H264VideoSource(string rtspUrlPath, string filePath, Dispatcher masterDispatcher, bool usesOriginalRtpTimeStamp)
        {
            m_internalLock = new object();

            stopwatch.Start();

            // Interlocked increment gives each instance a distinct id even when sources are built
            // concurrently; the id names the dispatcher queue.
            m_sourceId = Interlocked.Increment(ref s_sourceIdMgr);

            m_rtspUrlPath = rtspUrlPath;
            m_filePath = filePath;

            m_frameType = FrameType.LantedorVideoFrame;

            m_ccrQueue = new DispatcherQueue("H264VideoSourceQueue #" + m_sourceId, masterDispatcher);
            m_isRunning = false;

            // The timer posts to this instance's queue, so OnCcrTimer runs on the CCR dispatcher
            // and not on the thread pool.
            m_ccrTimer = CcrTimer.CreateTimer(m_ccrQueue, masterDispatcher, CcrTimer.CcrTimerType.UniqueThread);
            m_memoryBufferPool = new MemoryBufferPool(nameof(H264VideoSource));

            m_randomNumberGenerator = new Random();

            UseOriginalRtpTimeStamps = usesOriginalRtpTimeStamp;

            // Correct Error If Framerate Not Set By The Unit Setting
            FrameRate = 30;

            lock (m_internalLock)
            {
                // FrameRate must already be set at this point, since OpenFile passes it to the
                // H.264 reader.
                OpenFile();

                useLeakyBucket = true;

                if (useLeakyBucket)
                {
                    // The bucket is sized from the file's keyframe interval and bit rate, and it
                    // is given SendPacketCallback as its output, so every packet it releases
                    // reaches Send through that callback.
                    LeakyBucket = new H264Reader.H264LeakyBucket(SendPacketCallback, m_h264File.GetKeyFrameInterval(), m_h264File.GetBitRate(), masterDispatcher, 1, FrameRate);
                }
            }
        }

        #endregion

        #region IDisposable

        #region Construction, Termination

        /// <summary>
        /// Destroy the object.
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        #endregion

        #region Public and Internal Methods

        /// <summary>
        /// Implements IDisposable.
        /// </summary>
        /// <param name="disposing">If true, dispose of managed resources - otherwise
        /// dispose of unmanaged resources only.</param>
        private void Dispose(bool disposing)
        {
            lock (m_internalLock)
            {
                if (!m_disposed)
                {
                    // Stop runs first so m_isRunning is false before the timer, queue and reader
                    // are released, and any frame task that runs afterwards returns at its
                    // m_isRunning check.
                    if (disposing)
                    {
                        // Dispose of managed resources
                        if (m_isRunning)
                            Stop();

                        stopwatch.Stop();

                        if (LeakyBucket != null)
                        {
                            LeakyBucket.Dispose();
                            LeakyBucket = null;
                        }

                        if (m_ccrTimer != null)
                        {
                            ((IDisposable)m_ccrTimer).Dispose();
                            m_ccrTimer = null;
                        }

                        if (null != m_ccrQueue)
                        {
                            m_ccrQueue.Dispose();
                            m_ccrQueue = null;
                        }

                        if (m_memoryBufferPool != null)
                        {
                            m_memoryBufferPool.Dispose();
                            m_memoryBufferPool = null;
                        }

                        if (m_h264File != null)
                        {
                            ((IDisposable)m_h264File).Dispose();
                            m_h264File = null;
                        }
                    }
                }

                // Set even when disposing is false, so a second call does nothing and
                // CheckDisposed throws from then on.
                m_disposed = true;
            }
        }

        #endregion

        #endregion

        #region Methods

        private void OnCcrTimer(int generation)
        {
            OnIsRunningPump(generation);
        }

        #endregion


        /// <summary>
        /// Runs on the CCR queue when a timer fires; the frame work itself is handed to the thread
        /// pool.
        /// </summary>
        private void OnIsRunningPump(int generation)
        {
            if (!m_isRunning)
                return;

            ThreadPool.QueueUserWorkItem(ProcessFrameTask, generation);
        }

        /// <summary>
        /// Each Start rewinds to the first frame and re-anchors the clock, so streaming always
        /// begins at the file's start with fresh timing.
        /// </summary>
        public override void Start()
        {
            lock (m_internalLock)
            {
                // The server starts the source on each viewer's PLAY: a running source goes on for
                // the next viewer (a second frame task chain would double the rate).
                if (m_isRunning)
                {
                    return;
                }

                // Stop released the buffer pool the reader fills: reopen the file with a new one.
                if (m_memoryBufferPool == null)
                {
                    OpenFile();
                }

                // Passing true captures the first frame's RTP timestamp and aligns the stopwatch
                // reference with that frame's recorded elapsed time.
                SetEnumeratorAtBeginningOfFile(true);

                // Reset RTP info
                m_rtpSequenceNumber = (ushort)m_randomNumberGenerator.Next(0, 0xFFFF);     // Select a random RTP sequence number            
                // Built after the new sequence number and starting timestamp are set, so RtpInfo
                // reports both.
                BuildRtpInfo();

                // Must be set before the task is queued, because ProcessFrameTask returns at once
                // when it is false.
                m_isRunning = true;

                m_runGeneration++;
                ThreadPool.QueueUserWorkItem(ProcessFrameTask, m_runGeneration);
            }
        }

        /// <summary>
        /// Clearing m_isRunning ends the pump: the next timer callback, frame task or bucket
        /// callback sees false and does nothing.
        /// </summary>
        public override void Stop()
        {
            lock (m_internalLock)
            {
                m_isRunning = false;

                if (null != m_memoryBufferPool)
                {
                    m_memoryBufferPool.Dispose();
                    m_memoryBufferPool = null;
                }
            }
        }

        /// <summary>
        /// Truncates a fractional count and carries the dropped fraction, adding whole units back
        /// once it reaches one; for 2.5 twice, the first call returns 2 and carries 0.5, and the
        /// second returns 3 and carries 0.
        /// </summary>
        private int GetAntiDriftCalculation(double preciseCalculation)
        {
            var wholeCalculation = (int)preciseCalculation;
            m_currentDrift += preciseCalculation - wholeCalculation;

            if(m_currentDrift >= 1)
            {
                var numberToAdd = (int)Math.Floor(m_currentDrift);

                wholeCalculation += numberToAdd;

                m_currentDrift -= numberToAdd;
            }

            return wholeCalculation;
        }

        private bool useLeakyBucket = true;
        private H264Reader.H264LeakyBucket LeakyBucket;
        /// <summary>
        /// Replaces the reader and its buffer pool with new ones for m_filePath, built with the
        /// current FrameRate.
        /// </summary>
        private void OpenFile()
        {
            if (m_h264File != null)
            {
                ((IDisposable)m_h264File).Dispose();
                m_h264File = null;
            }
            if (null != m_memoryBufferPool)
            {
                m_memoryBufferPool.Dispose();
            }

            m_memoryBufferPool = new MemoryBufferPool(nameof(H264VideoSource));
            m_h264File = new H264Reader.H264File(m_filePath, m_memoryBufferPool, 1, FrameRate);
        }

        /// <summary>
        /// Rewinds the reader. With initializing true it anchors the RTP timestamp, the stopwatch
        /// reference and the first frame time, and resets imageNumber; otherwise it counts a loop
        /// and records RtpTimeStampGap on the first loop only.
        /// </summary>
        private void SetEnumeratorAtBeginningOfFile(bool initializing = false)
        {
            CheckDisposed();

            // Reset the file to start at the beginning of the file
            m_h264File.Reset();

            // Get current timestamp if positioned at the beginning of file.
            if (initializing)
            {
                m_rtpTimestamp = m_firstRtpTimeStamp = m_h264File.Current.Header.RtpElapsed;
                // Subtracting the first frame's recorded elapsed time means a frame with Elapsed E
                // is due when the stopwatch minus this reference reaches E; for example, a
                // stopwatch at 500 ms and a first Elapsed of 40 ms give 460, so that frame is due
                // at once.
                m_firstReferenceTimerMilliseconds = stopwatch.ElapsedMilliseconds - Convert.ToInt64(m_h264File.Current.Header.Elapsed.TotalMilliseconds);
                m_firstFrameTime = m_h264File.Current.Header.Timestamp;
                imageNumber = 0;
            }
            else
            {
                // If set at beginning of file & not initializing, this means a loop has occured, the time stamp must be modified 
                m_rtpTimeStampMultiplier++;

                if (m_rtpTimeStampMultiplier == 1)
                    RtpTimeStampGap = m_h264File.Current.Header.RtpElapsed - m_firstRtpTimeStamp;
            }
        }

        private void CheckDisposed()
        {
            if (m_disposed)
                throw new ObjectDisposedException(GetType().FullName);
        }

        private void BuildRtpInfo()
        {
            // For example, sequence 1234 and timestamp 90000 give url=, then the path, then
            // ;seq=1234;rtptime=90000.
            m_rtpInfo = String.Format("url={0};seq={1};rtptime={2}", m_rtspUrlPath, m_rtpSequenceNumber, m_rtpTimestamp);
        }

        private bool IsVideo()
        {
            return true;
        }

        private bool IsAudio()
        {
            return false;
        }

        /// <summary>
        /// Runs on a thread-pool thread under m_internalLock and returns at once after Stop or
        /// Dispose.
        /// </summary>
        private void ProcessFrameTask(object context)
        {
            var loopAgainImmediately = false;            

            lock (m_internalLock)
            {
                if (!m_isRunning || (int)context != m_runGeneration)
                    return;

                if(useLeakyBucket)
                {
                    // The bucket decides when the frame's packets leave; a false result means the
                    // bucket did not accept this frame.
                    var wasAddedToBucket = LeakyBucket.AddFrameToBuffer(m_h264File.Current);

                    if (!wasAddedToBucket)
                    {
                        // if frame was not added to bucket, then simply try again 
                        // right away its fresher, and closer to keyframe
                        loopAgainImmediately = NextFrame(false);
                    }
                }
                else
                {
                    // Direct path: all the frame's packets are sent now, with no bucket pacing.
                    SendCurrentFrame(m_h264File.Current);
                }
                

                // Disposes the frame just handled and moves the reader on before the timer for the
                // next frame is scheduled.
                loopAgainImmediately = NextFrame(false);

                if (loopAgainImmediately)
                {
                    PrepareNextFrame();
                }
                else
                {
                    throw new Exception("Cannot find a suitable frame to send");
                }

                // Incremented after PrepareNextFrame, which therefore used the count from before
                // this frame.
                imageNumber++;
            }
        }

        /// <summary>
        /// Disposes the current frame, then rewinds the reader when the argument is true or
        /// advances it when it is false.
        /// </summary>
        private bool NextFrame(bool setEnumAtBeginningWhenAtEndOfFile)
        {
            // We done with the frame, dispose of it
            if (m_h264File.Current != null)
                m_h264File.Current.Dispose();

            if (setEnumAtBeginningWhenAtEndOfFile)
            {
                SetEnumeratorAtBeginningOfFile(false);
            }
            else
            {
                // Move to next image
                m_h264File.MoveNext();
            }

            return true;
        }

        /// <summary>
        /// Sends every packet of a frame whose type matches m_frameType and returns the total
        /// payload bytes; any other frame sends nothing and returns 0.
        /// </summary>
        private int SendCurrentFrame(H264Reader.H264Frame frame)
        {
            var payloadSizeSent = 0;
            var nPackets = 0;
            if (frame.Header.FrameType == m_frameType)
            {
                foreach (var pkt in frame.RtpPackets)
                {
                    // Packets are renumbered from this source's counter, which wraps from 65535 to
                    // 0 as a ushort.
                    pkt.Sequence = m_rtpSequenceNumber;

                    payloadSizeSent += pkt.PayloadSize;

                    // Increase RTP sequence number 
                    m_rtpSequenceNumber++;

                    ++nPackets;

                    // NextFrame disposes the frame after this returns, so the media buffer takes
                    // its own reference here.
                    pkt.AddRef();
                    Send(new RtpPacketMediaBuffer(pkt));
                }

            }

            return payloadSizeSent;
        }

        /// <summary>
        /// Output of the leaky bucket; packets that arrive after Stop are dropped and null packets
        /// are ignored.
        /// </summary>
        private void SendPacketCallback(Net.Streaming.Rtp.RtpPacket packet)
        {
            if (!m_isRunning)
                return;

            if (packet != null)
            {
                Send(new RtpPacketMediaBuffer(packet));
            }
        }


        /// <summary>
        /// Works out how long to wait before the next frame and enqueues the CCR timer.
        /// </summary>
        private void PrepareNextFrame()
        {

            int delay;

            TimeSpan delaySpan;

            if (UseOriginalRtpTimeStamps)
            {
                // Recorded mode: the target is the current frame's elapsed time in the recording.
                delaySpan = m_h264File.Current.Header.Elapsed;
            }
            else
            {
                // Fixed mode: the target is imageNumber frame periods; for example, imageNumber 3
                // at 30 fps gives 100 ms.
                delaySpan = TimeSpan.FromMilliseconds(((imageNumber * 1000.0f / FrameRate)));
            }
            
            // The delay is the target minus the time played so far; with a target of 100 ms, a
            // stopwatch at 1180 and a reference of 1100, 100 minus 80 gives 20 ms.
            delay = Convert.ToInt32(Convert.ToInt64(delaySpan.TotalMilliseconds) - (stopwatch.ElapsedMilliseconds - m_firstReferenceTimerMilliseconds));

            // At 30 fps the threshold is -10000/30 = -333 ms in integer division, so playback more
            // than a third of a second behind is rebased rather than hurried.
            if (delay <= -10000/FrameRate)
            {
                // vlc and in software players can lag and suddenly this number becomes kinda negative or >= 0, but still far off (gigantic number kinda)
                // so in this case, we restart the replay from here
                m_firstReferenceTimerMilliseconds = Convert.ToInt64(MinTimer) - Convert.ToInt64(delaySpan.TotalMilliseconds) + stopwatch.ElapsedMilliseconds;
                // The reference was moved so that the target minus the new elapsed time equals
                // MinTimer, so later frames keep their spacing from here instead of bursting to
                // catch up.
                delay = MinTimer;
            }
            else if (delay <= MinTimer)
            {
                delay = MinTimer;
            }
            else if (delay > 2000/FrameRate)
            {
                // Caps the wait at 2000/FrameRate, which is 66 ms at 30 fps, so one long gap in
                // the recording cannot stall the stream.
                delay = 2000/FrameRate;
            }

            // The timer is null after Dispose; in that case nothing is scheduled and the pump
            // ends.
            if (m_ccrTimer != null)
            {
                int generation = m_runGeneration;
                m_ccrTimer.EnqueueTimer(delay, time => OnCcrTimer(generation));
            }
        }

    }
}
