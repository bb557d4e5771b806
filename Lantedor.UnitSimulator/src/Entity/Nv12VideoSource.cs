/*
 * Encodes the frames of a raw NV12 file to H.264 and streams them as RTP at a steady frame rate,
 * looping the file position forward one image per tick. EncoderConstructor must run before Start,
 * since it creates the encoder. Start opens the file, configures the encoder and queues
 * ProcessFrameTask on the thread pool. ProcessFrameTask feeds one image to the encoder and
 * schedules the next tick through the CCR timer, whose OnCcrTimer queues ProcessFrameTask again.
 * Encoded output comes back through OnEncoderNewImage and goes out either through the leaky
 * bucket's SendPacketCallback or directly through SendCurrentFrame; m_internalLock guards encoder
 * calls and file movement.
 */
using System;
using System.Diagnostics;
using System.Threading;
using EncoderWrapper.Interface;
using Lantedor.Concurrency.Tools;
using Lantedor.Memory;
using Lantedor.Net.Streaming.Rtp;
using Lantedor.UnitSimulator.Utilities;
using Lantedor.Video.IO;
using H264Reader;
using Microsoft.Ccr.Core;
using Lantedor.MediaServer;

namespace Lantedor.UnitSimulator.Entity
{
	public class Nv12VideoSource : IMediaSource
	{
		/// <summary>
		/// Rebuilt on every read, so it always carries the current FrameRate, MaxBitRate and
		/// MinBitRate; the H.264 payload type 96 uses the 90 kHz RTP clock.
		/// </summary>
		public override string MediaDescription
		{
			get
			{
				m_sessionDescription = @"v=0" + Environment.NewLine +
									   @"o=- 0 0 IN" + Environment.NewLine +
									   @"s=IP CAMERA - Cam - 01" + Environment.NewLine +
									   @"t=0 0" + Environment.NewLine +
									   @"c=IN IP4 0.0.0.0" + Environment.NewLine +
									   @"i=IP CAMERA - Cam - 01" + Environment.NewLine +
									   @"m=video 0 RTP/AVP 96" + Environment.NewLine +
									   @"a=control:*" + Environment.NewLine +
									   @"a=rtpmap:96 H264/90000" + Environment.NewLine +
									   @"a=X-FrameRate:" + FrameRate + Environment.NewLine +
									   @"a=X-MaxBitRate:" + MaxBitRate + Environment.NewLine +
									   @"a=X-MinBitRate:" + MinBitRate + Environment.NewLine +
									   @"a=X-EncryptedStream:false" + Environment.NewLine +
									   @"a=X-SupportSmoothReverse:False" + Environment.NewLine +
									   @"a=X-compression:29 LantedorH264" + Environment.NewLine +
									   @"a=fmtp:96 packetization-mode=1; profile-level-id=420029; sprop-parameter-sets=Z0KAKNoBQB5E,aM44gA==";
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

        public int MaxBitRate { get; set; }
        public int MinBitRate { get; set; }

        public int BitRate
        {
            get
            {
                return m_playParams.Bitrate;
            }
            set
            {
                m_playParams.Bitrate = value;
            }
        }

        public int VerticalResolution
        {
            set
            {
                frameLengh = value * this.HorizontalResolution * this.BitsPerSample / 8;
                verticalResolution = value;
            }
            get
            {
                return verticalResolution;
            }
        }

        public int HorizontalResolution
        {
            set
            {
                frameLengh = this.VerticalResolution * value * this.BitsPerSample / 8;
                horizontalResolution = value;
            }
            get
            {
                return horizontalResolution;
            }
        }

        public MediaPlaybackParams PlayParams
        {
            get { return m_playParams; }
            set { m_playParams = value; }
        }

        public override int FrameRate { get; set; }

        public override int SamplingRate { get; set; }

        public override int BitsPerSample
        {
            set
            {
                frameLengh = this.VerticalResolution * this.HorizontalResolution * value / 8;
                bitsPerSample = value;
            }
            get
            {
                return bitsPerSample;
            }
        }

        public override string RtpInfo
        {
            get { return m_rtpInfo; }
        }

        #region Constructor / Disposer

        /// <summary>
        /// Monotonic timebase for frame scheduling, running from construction; PrepareNextFrame
        /// compares its elapsed milliseconds with each image's target time.
        /// </summary>
        Stopwatch stopwatch = new Stopwatch();
        private bool useLeakyBucket = true;
        int NBuffers = 8;

        /// <summary>
        /// Source ids come from a shared static counter incremented atomically, so each instance
        /// gets a distinct queue name, starting at 1. Defaults are 2000 bitrate, a key-frame
        /// interval of 100 and 1280x960; the encoder is not created here.
        /// </summary>
        public Nv12VideoSource(string rtspUrlPath, string filePath, Dispatcher masterDispatcher, bool usesOriginalRtpTimeStamp)
        {
            m_internalLock = new object();
            stopwatch.Start();
            m_sourceId = Interlocked.Increment(ref s_sourceIdMgr);
            m_rtspUrlPath = rtspUrlPath;
            m_filePath = filePath;
            m_frameType = FrameType.I;
            m_masterDispatcher = masterDispatcher;
            m_ccrQueue = new DispatcherQueue("Nv12VideoSourceQueue #" + m_sourceId, masterDispatcher);
            m_isRunning = false;
            m_ccrTimer = CcrTimer.CreateTimer(m_ccrQueue, masterDispatcher, CcrTimer.CcrTimerType.Wait);
            m_memoryBufferPool = new MemoryBufferPool("Nv12VideoSource");
            m_randomNumberGenerator = new Random();
            UseOriginalRtpTimeStamps = false;
            MaxBitRate = 4000;
            MinBitRate = 500;
            m_playParams = new MediaPlaybackParams() { KeyframesInterval = 100, Bitrate = 2000 };
            VerticalResolution = 960;
            HorizontalResolution = 1280;
        }

        /// <summary>
        /// Must be called before Start: h264Encoder is only assigned here. Monochrome mode is
        /// chosen when BitsPerSample is 8, so BitsPerSample should be set first.
        /// </summary>
        public void EncoderConstructor(int nBuffers, int horResolution, int vertResolution, bool enableLeakyBucket)
        {
            NBuffers = nBuffers;
            useLeakyBucket = enableLeakyBucket;
            bool isMonochrome = this.BitsPerSample == 8;
            HorizontalResolution = horResolution;
            VerticalResolution = vertResolution;
            h264Encoder = new H264EncoderWrapper(NBuffers, HorizontalResolution, VerticalResolution, isMonochrome, null);
        }

        /// <summary>
        /// Stops a running source first, then releases the bucket, timer, queue, buffer pool and
        /// file; m_disposed is set even when disposing is false, so later calls do nothing.
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // The locks in Start's order: Stop, called below, takes the start/stop lock first too.
            lock (m_startStopLock)
            lock (m_internalLock)
            {
                if (!m_disposed)
                {
                    if (disposing)
                    {
                        // Get rid of managed resources
                        if (m_isRunning)
                        {
                            Stop();
                        }

                        stopwatch.Stop();

                        if (LeakyBucket != null)
                        {
                            LeakyBucket.Dispose();
                            LeakyBucket = null;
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

                        if (m_memoryBufferPool != null)
                        {
                            m_memoryBufferPool.Dispose();
                            m_memoryBufferPool = null;
                        }

                        if (m_nv12File != null)
                        {
                            m_nv12File.Dispose();
                            m_nv12File = null;
                        }
                    }
                }
                m_disposed = true;
            }
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// Runs on the CCR queue when the scheduled interval expires; the frame work itself is
        /// moved to the thread pool so the dispatcher is not blocked while the encoder is busy.
        /// </summary>
        private void OnCcrTimer(int generation)
        {
            if (!m_isRunning)
                return;

            ThreadPool.QueueUserWorkItem(ProcessFrameTask, generation);
        }

        /// <summary>
        /// Called by the encoder for each encoded image, with frameStamp being the image number
        /// passed to PutImage.
        /// </summary>
        private void OnEncoderNewImage(IntPtr framePtr, int framelenth, ulong frameStamp)
        {
            bool success = true;
            h264Frame = new H264Frame(framePtr, framelenth, TimeSpan.FromTicks((long)frameStamp * TimeSpan.TicksPerSecond / FrameRate), m_memoryBufferPool, FrameRate, 1);
            // Converts the image number to 90 kHz RTP time: frame 50 at 25 fps gives 50 * 90000 /
            // 25 = 180000.
            m_rtpTimestamp = (uint)(((ulong)frameStamp * 90000) / Convert.ToUInt64(FrameRate));
            if (!m_isRunning) return;
            // When the bucket refuses a frame, one frame is dropped from the encoder to free a
            // buffer and the rejected frame is released.
            if (useLeakyBucket)
            {
                success = LeakyBucket.AddFrameToBuffer(h264Frame);
                if (!success)
                {
                    lock (m_internalLock)
                    {
                        h264Encoder.DropFrames(1, out frameStamp);
                    }
                    h264Frame.Dispose(); h264Frame = null;
                    return;
                }
            }
            else
            {
                SendCurrentFrame(h264Frame);
                h264Frame.Dispose(); h264Frame = null;
            }
        }

        #endregion

        #region Call from RTSP Server

        /// <summary>
        /// A key-frame interval shorter than FrameRate (for example 10 at 25 fps) or a bitrate
        /// below 100 falls back to the stored value, which defaults to 100 and 2000.
        /// </summary>
        public override void Start(MediaPlaybackParams playParams)
        {
            if (playParams.KeyframesInterval < FrameRate)
            {
                playParams.KeyframesInterval = m_playParams.KeyframesInterval;
            }

            if (playParams.Bitrate < 100)
            {
                playParams.Bitrate = m_playParams.Bitrate;
            }

            m_playParams = playParams;
            Start();
        }

        /// <summary>
        /// Order matters: the bucket and file must exist and the handler must be attached before
        /// the encoder starts, so the first encoded image has somewhere to go; m_isRunning is set
        /// last, just before the first frame task is queued.
        /// </summary>
        public override void Start()
        {
            lock (m_startStopLock)
            lock (m_internalLock)
            {
                // The server starts the source on each viewer's PLAY: a running source goes on for
                // the next viewer (a second encoder handler would send every image twice).
                if (m_isRunning)
                {
                    return;
                }
                OpenFile();

                if (useLeakyBucket)
                {
                    LeakyBucket = new H264LeakyBucket(SendPacketCallback, Convert.ToInt32(Math.Round((double)m_playParams.KeyframesInterval)), m_playParams.Bitrate, m_masterDispatcher, 1, FrameRate);
                }

                // Resets the file and sets the timing reference to now, so image 0 is due
                // immediately.
                SetEnumeratorAtBeginningOfFile(true);

                encoderNewImage = OnEncoderNewImage;
                h264Encoder.NewImageHandler += encoderNewImage;
                int ret = h264Encoder.ConfigureEncoder(m_playParams.Bitrate, Convert.ToInt32(Math.Round((double)m_playParams.KeyframesInterval)), 1, FrameRate, 1, EncoderProfile.Main);

                bool bret = h264Encoder.StartEncoder();

                // The sequence number starts at a random value and then increments per packet in
                // SendCurrentFrame; RTP-Info is built from it straight away.
                m_rtpSequenceNumber = (ushort)m_randomNumberGenerator.Next(0, ushort.MaxValue);
                BuildRtpInfo();
                m_isRunning = true;
                m_runGeneration++;
                ThreadPool.QueueUserWorkItem(ProcessFrameTask, m_runGeneration);
            }
        }

        /// <summary>
        /// Waits for the encoder to drain before stopping it: each pass checks whether all NBuffers
        /// buffers are free and otherwise asks the encoder to drop the pending ones, sleeping 1 ms
        /// between passes. At 8 buffers and 25 fps this allows up to 320 passes; FrameRate must be
        /// nonzero.
        /// </summary>
        public override void Stop()
        {
            // A viewer's PLAY that comes while the last one's stop drains the encoder waits for it.
            lock (m_startStopLock)
            {
                // Nothing is fed or sent from here on: a viewer subscribing while the encoder drains
                // would otherwise get the tail of this stream before the next one.
                m_isRunning = false;
                for (int i = 0; i < NBuffers * 1000 / FrameRate; i++)
                {
                    int ret = 0; int free = 0;
                    free = h264Encoder.GetFreeBufferCount(out free);
                    if (free == NBuffers)
                    {
                        break;
                    }
                    ulong stamp = 0;
                    bool bret = h264Encoder.DropFrames(NBuffers - free, out stamp);
                    if (bret == true)
                    {
                        break;
                    }
                    Thread.Sleep(1);
                }

                // Only after draining is the encoder stopped, deconfigured and detached; the buffer
                // pool and bucket are released, so a later Start rebuilds both.
                lock (m_internalLock)
                {
                    h264Encoder.StopEncoder();
                    h264Encoder.DeConfigureEncoder();
                    h264Encoder.NewImageHandler -= encoderNewImage;
                    encoderNewImage = null;
                    if (m_memoryBufferPool != null)
                    {
                        m_memoryBufferPool.Dispose();
                        m_memoryBufferPool = null;
                    }

                    if (LeakyBucket != null)
                    {
                        LeakyBucket.Dispose();
                        LeakyBucket = null;
                    }
                }
            }
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// Truncates a millisecond value and carries the lost fraction in m_currentDrift, adding
        /// whole milliseconds back once the carry reaches 1: three calls with 33.4 return 33, 33,
        /// then 34 (carry 1.2, leaving 0.2).
        /// </summary>
        private int GetAntiDriftCalculation(double preciseCalculation)
        {
            int result = (int)preciseCalculation; // truncation
            m_currentDrift += preciseCalculation - result;

            // if current drift indicates a time equal or greater than 1, we can convert
            if (m_currentDrift >= 1.0)
            {
                int milliseconds = (int)Math.Floor(m_currentDrift);

                result += milliseconds;
                m_currentDrift -= milliseconds; // cancel the part we already added
            }

            return result;
        }

        /// <summary>
        /// Replaces the buffer pool and opens the NV12 file with frameLengh as the size of one
        /// image, so the resolution and bit depth must be set before Start.
        /// </summary>
        private void OpenFile()
        {
            if (m_nv12File != null)
            {
                m_nv12File = null;
            }

            if (m_memoryBufferPool != null)
            {
                m_memoryBufferPool.Dispose();
            }

            m_memoryBufferPool = new MemoryBufferPool("Nv12VideoSource");
            m_nv12File = new Nv12File(m_filePath, m_memoryBufferPool, frameLengh);
        }

        /// <summary>
        /// Throws ObjectDisposedException after Dispose. With initializing set it also restarts the
        /// schedule: the stopwatch reading becomes the time of image 0 and the image counter
        /// returns to 0.
        /// </summary>
        private void SetEnumeratorAtBeginningOfFile(bool initializing = false)
        {
            CheckDisposed();
            m_nv12File.Reset();
            if (initializing)
            {
                m_firstReferenceTimerMilliseconds = stopwatch.ElapsedMilliseconds;
                imageNumber = 0;
                // Image 0 comes first again: RTP-Info gives its time, not the last session's.
                m_rtpTimestamp = 0;
            }
        }

        private void CheckDisposed()
        {
            if (m_disposed)
                throw new ObjectDisposedException(GetType().FullName);
        }

        /// <summary>
        /// Produces the RTP-Info value from the URL, the current sequence number and the last RTP
        /// timestamp, which is 0 from a start until the encoder has returned an image.
        /// </summary>
        private void BuildRtpInfo()
        {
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
        /// One tick of the frame loop: push the current image into the encoder, advance the file,
        /// schedule the next tick and count the image.
        /// </summary>
        private void ProcessFrameTask(object context)
        {
            bool success = false;
            bool bRet;
            EncoderStatus encoderStatus = new EncoderStatus();
            if (!m_isRunning || (int)context != m_runGeneration)
                return;
            int ret = 0;
            // A nonzero PutImage result means the encoder cannot take the image; one queued frame
            // is dropped and the call retried after 1 ms, with each retry counted in
            // bufferFullCount. The image keeps its number (the dropped frame's stamp is older).
            while (true)
            {
                lock (m_internalLock)
                {
                    ret = h264Encoder.PutImage(m_nv12File.Current, frameLengh, imageNumber);
                }
                if (ret == 0)
                {
                    break;
                }
                bRet = h264Encoder.DropFrames(1, out ulong droppedStamp);
                bufferFullCount++;
                Thread.Sleep(1);
            }

            // Every 90 images (numbers 89, 179, ...) the encoder's status counters are read and
            // per-frame averages of time, idle time and bits are computed; the check on
            // totalFrames avoids dividing by zero.
            if (imageNumber % 90 == 89)
            {
                if ((bRet = h264Encoder.GetStatusCounters(ref encoderStatus)) == true)
                {
                    if (encoderStatus.totalFrames != 0)
                    {
                        Int32 dblAvgImageTime = encoderStatus.totalTime / encoderStatus.totalFrames;
                        Int32 dblAvgIdleTime = encoderStatus.idleTime / encoderStatus.totalFrames;
                        Int32 dblBits = (encoderStatus.totalKBytes * 1024) / encoderStatus.totalFrames;
                    }
                }
            }

            // Advancing the file and scheduling the next tick happen under the lock so they do not
            // interleave with PutImage or Stop.
            lock (m_internalLock)
            {
                if ((int)context != m_runGeneration)
                    return;
                success = NextFrame(false);
                if (success)
                {
                    PrepareNextFrame();
                }
                else
                {
                    throw new Exception("Cannot find a suitable frame to send");
                }

                imageNumber++;
            }
        }

        /// <summary>
        /// Moves the NV12 file to the next frame.
        /// </summary>
        /// <param name="setEnumAtBeginningWhenAtEndOfFile">Indicates whether the file should be set back to its start instead of moving forward.</param>
        /// <returns>Always true.</returns>
        private bool NextFrame(bool setEnumAtBeginningWhenAtEndOfFile)
        {
            if (setEnumAtBeginningWhenAtEndOfFile)
            {
                SetEnumeratorAtBeginningOfFile();
            }
            else
            {
                m_nv12File.MoveNext();                
            }
            return true;
        }

        /// <summary>
        /// Used when the leaky bucket is off. Only frames whose type equals m_frameType, which the
        /// constructor fixes to I, are sent; other frames send nothing and return 0. Returns the
        /// total payload bytes sent.
        /// </summary>
        private int SendCurrentFrame(H264Frame frame)
        {
            int byteCountSent = 0;
            int packetCountSent = 0;
            if (frame.Header.FrameType == m_frameType)
            {
                // Send the image headers and data
                foreach (RtpPacket packet in frame.RtpPackets)
                {
                    // Overwrites each packet's sequence so the stream continues from this source's
                    // own counter, which wraps naturally as a ushort.
                    packet.Sequence = m_rtpSequenceNumber; // update seq with random source sequence
                    byteCountSent += packet.PayloadSize;
                    m_rtpSequenceNumber++;
                    packetCountSent++;
                    // Adds a reference before the packet is handed to the media buffer, because
                    // the caller disposes the frame right after this returns.
                    packet.AddRef();
                    Send(new RtpPacketMediaBuffer(packet));
                }
            }
            return byteCountSent;
        }

        /// <summary>
        /// Output path of the leaky bucket; packets arriving after Stop or null packets are
        /// dropped.
        /// </summary>
        private void SendPacketCallback(RtpPacket packet)
        {
            if (!m_isRunning)
                return;

            if (packet != null)
            {
                Send(new RtpPacketMediaBuffer(packet));
            }
        }

        /// <summary>
        /// Computes how long to wait before the next image so that image n is sent at n * 1000 /
        /// FrameRate ms after the reference. Example at 25 fps: image 50 is due at 2000 ms; at 1960
        /// ms elapsed the wait is 40 ms.
        /// </summary>
        private void PrepareNextFrame()
        {
            int timeInterval;
            TimeSpan packetTime = TimeSpan.FromMilliseconds((float)imageNumber * 1000f / FrameRate);
            timeInterval = Convert.ToInt32(Convert.ToInt64(packetTime.TotalMilliseconds) - (stopwatch.ElapsedMilliseconds - m_firstReferenceTimerMilliseconds));
            // Falling behind by 10000 / FrameRate ms or more (400 ms at 25 fps) moves the
            // reference so this image is due MinTimer ms from now instead of bursting to catch up;
            // smaller delays wait MinTimer, and waits are capped at 2000 / FrameRate ms (80 ms at
            // 25 fps).
            if (timeInterval <= -10000 / FrameRate)
            {
                m_firstReferenceTimerMilliseconds = (Convert.ToInt64(MinTimer) - Convert.ToInt64(packetTime.TotalMilliseconds)) + stopwatch.ElapsedMilliseconds;
                timeInterval = MinTimer;
            }
            else if (timeInterval <= MinTimer)
            {
                timeInterval = MinTimer;
            }
            else if (timeInterval > 2000 / FrameRate)
            {
                timeInterval = 2000 / FrameRate;
            }

            if (m_ccrTimer != null)
            {
                int generation = m_runGeneration;
                m_ccrTimer.EnqueueTimer(timeInterval, time => OnCcrTimer(generation));
            }
        }

        #endregion

        #region Constants and Members

        // this value is requested to the backend as the minimum latency that the logic can provide. Anything below will
        // cause the view to stop getting any image and the logic to overload.
        private const int MinTimer = 10; // ms

        /// <summary>
        /// Shared counter for source ids; incremented with Interlocked because sources can be built
        /// on different threads.
        /// </summary>
        private static int s_sourceIdMgr = 0;

        private Lantedor.Concurrency.Tools.ICcrTimer m_ccrTimer;
        private DispatcherQueue m_ccrQueue;
        /// <summary>
        /// Fraction of a millisecond carried between GetAntiDriftCalculation calls, kept below 1
        /// after each call.
        /// </summary>
        private double m_currentDrift;
        private bool m_disposed;
        private Nv12File m_nv12File;

        /// <summary>
        /// Volatile because the thread-pool task, timer callback and encoder callback read it
        /// without taking the lock.
        /// </summary>
        private volatile bool m_isRunning;

        /// <summary>
        /// Incremented on every Start; frame tasks and timer calls of an earlier run are ignored.
        /// </summary>
        private int m_runGeneration;
        private MemoryBufferPool m_memoryBufferPool;
        private string m_sessionDescription;
        private readonly Random m_randomNumberGenerator;

        private uint m_rtpTimestamp;
        private ushort m_rtpSequenceNumber;
        private string m_rtpInfo;

        private readonly object m_internalLock;

        private readonly object m_startStopLock = new object();
        private readonly string m_filePath;
        private readonly string m_rtspUrlPath;
        private readonly int m_sourceId;
        private readonly FrameType m_frameType;
        protected readonly bool UseOriginalRtpTimeStamps;
        protected uint RtpTimeStampGap;
        /// <summary>
        /// Stopwatch time at which image 0 is due; PrepareNextFrame moves it forward when the
        /// stream falls too far behind.
        /// </summary>
        private long m_firstReferenceTimerMilliseconds;
        /// <summary>
        /// Number of the next image given to the encoder; also used as the encoder frame stamp and
        /// the basis of RTP time.
        /// </summary>
        private UInt64 imageNumber;
        private UInt64 bufferFullCount = 0;
        private H264LeakyBucket LeakyBucket;
        private IEncoderWrapper h264Encoder;
        private MediaPlaybackParams m_playParams;
        private Dispatcher m_masterDispatcher;
        private EncoderWrapperNewImageDelegate encoderNewImage;
        H264Frame h264Frame;

        private int frameLengh;
        private int bitsPerSample;
        private int verticalResolution;
        private int horizontalResolution;

        #endregion
    }
}
