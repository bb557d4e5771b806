/*
 * Raw frames come in through PutImage and go to an H.264 encoder wrapper. Each encoded picture
 * comes back through OnEncoderNewImage and is wrapped into an H264Frame of RTP packets. Those
 * packets either go straight to Send with consecutive sequence numbers, or go into an
 * H264LeakyBucket that paces them out through SendPacketCallback. Start wires the callback and
 * configures and starts the encoder. Stop drains the encoder's buffers and tears everything down,
 * and Reconfigure drains, stops and restarts the same encoder with new settings. The volatile
 * flags m_isRunning and m_isRestarting gate every entry point, and m_internalLock serializes
 * encoder calls between the caller's thread and the encoder callback.
 */
using Microsoft.Ccr.Core;
using System;
using Lantedor.Memory;
using Lantedor.Net.Streaming.Rtp;
using Lantedor.UnitSimulator;
using Lantedor.UnitSimulator.Common;
using H264Reader;
using Lantedor.MediaServer;
using System.Threading;
using System.Diagnostics;
using EncoderWrapper.Interface;

namespace DualH264Streamer
{
    /// <summary>
    /// Implements a H.264 stream packetizer and adds live encoding to the stream.
    /// </summary>
    /// <remarks>
    /// <para>For fixed bitrate streaming, the stream is buffered, re-packetized and send over a Leaky Bucket averaging class before being sent
    /// to the clients.</para>
    /// <para>Bit rate can be changed by reinitializing the stream object.</para>
    /// </remarks>
    public class H264EncoderAndPacketizer : IMediaSource, IDisposable
    {
        #region Data Members

        /// <value>
        /// rtsp url path. eg. rtsp://172.16.1.23/sample_h264_1080p.mkv
        /// </value>
        /// <remarks>
        /// </remarks>
        private readonly string m_rtspUrlPath;

        /// <value>
        /// Useful in disposing scenarios
        /// <para>A value of true signals that the object is disposed</para>
        /// </value>
        /// <remarks>
        /// </remarks>
        private bool m_disposed;

        /// <value>
        /// A value of true signals the the H264 encoding process is active
        /// </value>
        /// <remarks>
        /// </remarks>
        private volatile bool m_isRunning;

        /// <value>
        /// A value of true signals that the encoder is being restarted
        /// </value>
        /// <remarks>
        /// </remarks>
        private volatile bool m_isRestarting;

        /// <value>
        /// memory buffer pool used to generated shared buffers
        /// </value>
        /// <remarks>
        /// </remarks>
        private MemoryBufferPool m_memoryBufferPool;

        /// <value>
        /// exported RTSP session description
        /// </value>
        /// <remarks>
        /// </remarks>
        private string m_sessionDescription;

        /// <value>
        /// random number generator used to generate rtp packet
        /// </value>
        /// <remarks>
        /// </remarks>
        private readonly Random m_randomNumberGenerator;

        /// <value>
        /// rtp timestamp of the last encoded frame
        /// </value>
        /// <remarks>
        /// </remarks>
        private uint m_rtpTimestamp;

        /// <value>
        /// initial sequence number of rtp packet
        /// </value>
        /// <remarks>
        /// </remarks>
        private ushort m_rtpSequenceNumber;

        /// <value>
        /// rtp info header returned in the result to a RTSP "PLAY" request
        /// </value>
        /// <remarks>
        /// </remarks>
        private string m_rtpInfo;

        /// <value>
        /// isolates internal functions working on shared resources
        /// </value>
        /// <remarks>
        /// </remarks>
        private readonly object m_internalLock;

        /// <value>
        /// the gap between rtp packet timestamp
        /// </value>
        /// <remarks>
        ///
        /// </remarks>
        protected uint RtpTimeStampGap;

        /// <value>
        /// current image timestamp value
        /// </value>
        /// <remarks>
        ///
        /// </remarks>
        private ulong imageTicks = 0;

        /// <value>
        /// count used to log the number of skipped frames due  to full input buffer
        /// </value>
        /// <remarks>
        ///
        /// </remarks>
        private ulong bufferInFullCount = 0;

        /// <value>
        /// count used to log the number of skipped frames due to full output buffer
        /// </value>
        /// <remarks>
        ///
        /// </remarks>
        private ulong bufferOutFullCount = 0;

        /// <value>
        /// used to average bitrate in order to compare the output of the encoder and provide the level of stability of the encoder
        /// <list type="number">
        /// <item>provides the current bitrate of the media stream</item>
        /// <item>the maximum bitrate of the media stream</item>
        /// <item>the minimum bitrate of the media stream</item>
        /// </list>
        /// </value>
        /// <remarks>
        ///
        /// </remarks>
        private H264Reader.H264LeakyBucket LeakyBucket;

        /// <value>
        /// h2.64 encoder used to encode image
        /// </value>
        /// <remarks>
        ///
        /// </remarks>

        //dll hybrid operations
        private IEncoderWrapper h264Encoder;
        /// <summary>
        /// Holds the current keyframe interval and bit rate. Start and Reconfigure replace it with
        /// the caller's object after filling invalid fields from the previous one, and BitRate
        /// reads and writes it directly.
        /// </summary>
        private MediaParams m_playParams;
        /// <summary>
        /// CCR dispatcher passed only to the leaky bucket's constructor in Start.
        /// </summary>
        private readonly Dispatcher m_masterDispatcher;
        /// <summary>
        /// Delegate subscribed to the encoder's NewImageHandler. Start and Stop treat a non-null
        /// value as meaning a handler is attached, so it must be cleared after unsubscribing.
        /// </summary>
        private EncoderWrapperNewImageDelegate encoderNewImage;
        /// <summary>
        /// Last encoded frame built in OnEncoderNewImage. It is disposed and nulled right after a
        /// direct send, a drop or its arrival while stopped or restarting, but not when the leaky
        /// bucket accepts it.
        /// </summary>
        private H264Frame h264Frame;

        /// <value>
        /// The value of m_restartTimeout.
        /// </value>
        private readonly int m_restartTimeout = 5000;  // wait atr most 5 seconds for encoder restart

        //counters for logging purposes
        //to affirm that configuration works properly
        private int frameLengh = 0;
        /// <summary>
        /// Backing fields for the sample-size and resolution properties. Each setter recomputes
        /// frameLengh from all three values, and PutImage uses frameLengh to reject input of the
        /// wrong size.
        /// </summary>
        private int bitsPerSample = 0;
        private int verticalResolution = 0;
        private int horizontalResolution = 0;
        /// <summary>
        /// Started in the constructor and stopped in Dispose. It supplies the millisecond clock
        /// that throttles the drop warnings.
        /// </summary>
        Stopwatch stopwatch = new Stopwatch();
        /// <summary>
        /// Shared by both drop warnings, so a warning from the output path also delays the next
        /// warning from the input path, and the other way round.
        /// </summary>
        private long lastLogTime = 0;
        /// <summary>
        /// Input-drop count at the last PutImage warning, so each warning reports only the drops
        /// since then.
        /// </summary>
        private ulong lastLoggedDropCount = 0;
        /// <summary>
        /// Same as lastLoggedDropCount, for output-buffer drops counted in OnEncoderNewImage.
        /// </summary>
        private ulong lastLoggedDropCount2 = 0;
        /// <summary>
        /// Set at construction. True routes encoded frames into LeakyBucket; false sends them at
        /// once from the encoder callback.
        /// </summary>
        private bool useLeakyBucket = true;
        /// <summary>
        /// Passed to ConfigureEncoder on every Start; Reconfigure overwrites it with the caller's
        /// profile.
        /// </summary>
        private EncoderProfile m_encoderProfile = EncoderProfile.High;
        /// <summary>
        /// Drawn anew on every Start and passed into every H264Frame, so each started stream gets a
        /// fresh SSRC.
        /// </summary>
        private int m_ssrc;
        /// <summary>
        /// Encoder buffer count. It also sets the bound of the drain loops in Stop and Reconfigure,
        /// and the number of PutImage retries (NBuffers / 2).
        /// </summary>
        private int NBuffers = 8;       

        /// <summary>
        /// Gets the media description.
        /// </summary>
        /// <value>
        /// The media description.
        /// </value>
        /// <remarks>
        /// </remarks>
        public override string MediaDescription
        {
            // Rebuilt on every read, so the X-FrameRate, X-MaxBitRate and X-MinBitRate lines show
            // the current property values, for example after Reconfigure changed FrameRate. All
            // other lines are fixed text.
            get
            {
                // create session description
                m_sessionDescription =
                        "v=0" + Environment.NewLine +
                        "o=- 0 0 IN" + Environment.NewLine +
                        "s=IP CAMERA - Cam - 01" + Environment.NewLine +
                        "t=0 0" + Environment.NewLine +
                        "c=IN IP4 0.0.0.0" + Environment.NewLine +
                        "i=IP CAMERA - Cam - 01" + Environment.NewLine +
                        "m=video 0 RTP/AVP 96" + Environment.NewLine +
                        "a=control:*" + Environment.NewLine +
                        "a=rtpmap:96 H264/90000" + Environment.NewLine +
                        "a=X-FrameRate:" + FrameRate + Environment.NewLine +
                        "a=X-MaxBitRate:" + MaxBitRate + Environment.NewLine +
                        "a=X-MinBitRate:" + MinBitRate + Environment.NewLine +
                        "a=X-EncryptedStream:false" + Environment.NewLine +
                        "a=X-SupportSmoothReverse:False" + Environment.NewLine +
                        "a=X-compression:29 LantedorH264" + Environment.NewLine +
                        "a=fmtp:96" +
                        " packetization-mode=1;" +
                        " profile-level-id=420029;" +
                        " sprop-parameter-sets=" + @"Z0KAKNoBQB5E,aM44gA==" +
                        ""; // Baseline Profile, Level 4.1

                return m_sessionDescription;
            }
        }

        /// <summary>
        /// Gets the content base URL path.
        /// </summary>
        /// <value>
        /// The content base URL path.
        /// </value>
        /// <remarks>
        /// </remarks>
        public override string ContentBaseUrlPath { get { return m_rtspUrlPath; } }

        /// <summary>
        /// Gets or sets the encoder profile. May be: H264.BaselineProfile; H264.MainProfile; H264.HighProfile; H264.UnspecifiedProfile.
        /// </summary>
        /// <value>
        /// The encoder prof.
        /// </value>
        /// <remarks>
        /// </remarks>
        public EncoderWrapper.Interface.EncoderProfile EncoderProf { get { return m_encoderProfile; } set { m_encoderProfile = value; } }

        /// <summary>
        /// Gets or sets the max bit rate.
        /// </summary>
        /// <value>
        /// The max bit rate.
        /// </value>
        /// <remarks>
        /// </remarks>
        public int MaxBitRate { get; set; }

        /// <summary>
        /// Gets or sets the min bit rate.
        /// </summary>
        /// <value>
        /// The min bit rate.
        /// </value>
        /// <remarks>
        /// </remarks>
        public int MinBitRate { get; set; }

        /// <summary>
        /// Gets or sets the bit rate.
        /// </summary>
        /// <value>
        /// The bit rate.
        /// </value>
        /// <remarks>
        /// </remarks>
        public int BitRate { get { return m_playParams.Bitrate; } set { m_playParams.Bitrate = value; } }

        /// <summary>
        /// Gets or sets the vertical resolution.
        /// </summary>
        /// <value>
        /// The vertical resolution.
        /// </value>
        /// <remarks>
        /// </remarks>
        public int VerticalResolution 
        { 
            get { return verticalResolution; }
            set 
            {
                // Recomputed from the new height and the current width and sample size. For
                // example, 1080 * 1920 * 24 / 8 gives 6220800 bytes. While any of the three values
                // is still zero, the product is zero.
                frameLengh = value * horizontalResolution * BitsPerSample / 8;
                verticalResolution = value;
            }
        }

        /// <summary>
        /// Gets or sets the horizontal resolution.
        /// </summary>
        /// <value>
        /// The horizontal resolution.
        /// </value>
        /// <remarks>
        /// </remarks>
        public int HorizontalResolution 
        { 
            get { return horizontalResolution; }
            set 
            {
                // Same formula with the new width. The order in which the three values are set
                // does not matter, because each setter recomputes the whole product.
                frameLengh = verticalResolution * value * BitsPerSample / 8;
                horizontalResolution = value; 
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is running.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is running; otherwise, <c>false</c>.
        /// </value>
        /// <remarks>
        /// </remarks>
        public bool IsRunning { get { return m_isRunning; } }

        /// <summary>
        /// Gets or sets the play parameters.
        /// </summary>
        /// <value>
        /// The play parameters.
        /// </value>
        /// <remarks>
        /// </remarks>
        public MediaParams PlayParams { get { return m_playParams; } set { m_playParams = value; } }

        /// <summary>
        /// Gets or sets the frame rate.
        /// </summary>
        /// <value>
        /// The frame rate.
        /// </value>
        /// <remarks>
        /// </remarks>
        public override int FrameRate { get; set; }

        /// <summary>
        /// Gets or sets the sampling rate.
        /// </summary>
        /// <value>
        /// The sampling rate.
        /// </value>
        /// <remarks>
        /// </remarks>
        public override int SamplingRate { get; set; }

        /// <summary>
        /// Gets or sets the bits per sample.
        /// </summary>
        /// <value>
        /// The bits per sample.
        /// </value>
        /// <remarks>
        /// </remarks>
        public override int BitsPerSample 
        { 
            get { return bitsPerSample; }
            set
            {
                // Uses the height and width getters. A value of 8 is also what makes the
                // constructor and EncoderConstructor choose monochrome encoding.
                frameLengh = VerticalResolution * HorizontalResolution * value / 8;
                bitsPerSample = value;
            }
        }

        /// <summary>
        /// Gets the RTP information.
        /// </summary>
        /// <value>
        /// The RTP information.
        /// </value>
        /// <remarks>
        /// </remarks>
        public override string RtpInfo { get { return m_rtpInfo; } }

        #endregion Properties

        #region Constructor/Destructor

        /// <summary>
        /// Initializes a new instance of the <see cref="H264EncoderAndPacketizer" /> class.
        /// </summary>
        /// <param name="rtspUrlPath">rtsp url path</param>
        /// <param name="masterDispatcher">master dispatcher object</param>
        /// <param name="memoryBufferPool">memory buffer pool object</param>
        /// <param name="bitsPerSample">bit per sample, this is used only in uncompression stream, it is used instead of the frameRate, test on picture.TotalSize = Frame * BitsPerSample / 8, test on Last Frame Flag</param>
        /// <param name="maxBitRate">maximum bit rate of the stream</param>
        /// <param name="minBitRate">minimum bit rate of the stream</param>
        /// <param name="keyframesInterval">keyframes interval</param>
        /// <param name="bitrate">encoding bit rate</param>
        /// <param name="nBuffers">number of encoder buffers</param>
        /// <param name="horResolution">horizontal resolution</param>
        /// <param name="vertResolution">vertical resolution</param>
        /// <param name="encoderProfile">encoder profile</param>
        /// <param name="enableLeakyBucket">true to send the stream through the leaky bucket</param>
        public H264EncoderAndPacketizer(
                string rtspUrlPath,
                Dispatcher masterDispatcher,
                MemoryBufferPool memoryBufferPool,
                int bitsPerSample,
                int maxBitRate,
                int minBitRate,
                int keyframesInterval,
                int bitrate,
                int nBuffers,
                int horResolution,
                int vertResolution,
                EncoderProfile encoderProfile,
                bool enableLeakyBucket
                )
        {
            //requires continuous monitoring of time
            stopwatch.Start();

            // initialize data
            m_rtspUrlPath = rtspUrlPath;
            m_masterDispatcher = masterDispatcher;
            // Both flags start false, so PutImage and the encoder callback ignore frames until
            // Start completes.
            m_isRunning = false;
            m_isRestarting = false;
            m_memoryBufferPool = memoryBufferPool;
            // Created before any other method can run. Every encoder call and every Start, Stop,
            // Dispose and Reconfigure sequence locks on it.
            m_internalLock = new object();
            m_encoderProfile = encoderProfile;

            // rtsp frame operation              

            m_randomNumberGenerator = new Random();

            // camera operation
            this.bitsPerSample = bitsPerSample;

            // Computed straight from the arguments. The resolution setters below first yield 0
            // while the stored height is still 0, then end with this same value.
            frameLengh = vertResolution * horResolution * bitsPerSample / 8;

            // camera operation        
            MaxBitRate = maxBitRate;
            MinBitRate = minBitRate;

            // initialize parameters 
            m_playParams = new MediaParams() 
            { 
                KeyframesInterval = keyframesInterval,
                Bitrate = bitrate
            };

            NBuffers = nBuffers;
            useLeakyBucket = enableLeakyBucket;

            // Exactly 8 bits per sample selects the monochrome encoder path; any other value
            // selects the non-mono path.
            bool bIsMono = (bitsPerSample == 8) ? true : false;

            HorizontalResolution = horResolution;
            VerticalResolution = vertResolution;            

            // create h.264 encoder
            h264Encoder = new H264EncoderWrapper(NBuffers, horResolution, vertResolution, bIsMono, null);
                        
        }

        /// <summary>
        /// Builds a new encoder wrapper for a new size and buffer count, and recomputes frameLengh
        /// through the resolution setters. The mono choice comes from the current bitsPerSample. It
        /// neither attaches the image handler nor configures the encoder; Start does both.
        /// </summary>
        public void EncoderConstructor(
                int nBuffers, 
                int horResolution, 
                int vertResolution,
                bool enableLeakyBucket)
        {
            NBuffers = nBuffers;
            useLeakyBucket = enableLeakyBucket;

            bool bIsMono = (bitsPerSample == 8) ? true : false;

            HorizontalResolution = horResolution;
            VerticalResolution = vertResolution;

            // create h.264 encoder
            h264Encoder = new H264EncoderWrapper(NBuffers, HorizontalResolution, VerticalResolution, bIsMono, null);
        }

        /// <summary>
        /// Releases unmanaged and managed resources
        /// </summary>
        /// <remarks>
        /// </remarks>
        public override void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources</param>
        /// <remarks>
        /// </remarks>
        private void Dispose(bool disposing)
        {
            // Disposal is locked so it cannot interleave with Start, Stop, Reconfigure or a
            // PutImage call into the encoder. Stop takes the same lock again, which works because
            // Monitor locks are re-entrant.
            lock (m_internalLock)
            {
                // A repeated call finds m_disposed set and releases nothing.
                if (!m_disposed)
                {
                    // With disposing false, nothing is released and only the flag is set.
                    if (disposing)
                    {
                        // dispose managed resources
                        if (m_isRunning || m_isRestarting)
                        {
                            // Stopping first unhooks the callback and tears down the leaky bucket
                            // while the encoder still exists, after any restart under way ends.
                            Stop();
                        }

                        stopwatch.Stop();

                        // dispose h.264 encoder
                        if (h264Encoder != null)
                        {
                            // Nulled after disposal, so a repeated Dispose skips it.
                            h264Encoder.Dispose();
                            h264Encoder = null;
                        }

                        // dispose leaky bucket
                        if (LeakyBucket != null)
                        {
                            // Usually already null after Stop. This covers a bucket that still
                            // exists while m_isRunning is false, such as after a failed restart in
                            // Reconfigure.
                            LeakyBucket.Dispose();
                            LeakyBucket = null;
                        }                     
                    }
                }

                // we are disposed
                m_disposed = true;
            }
        }

        #endregion Constructors/Destructors

        #region Methods

        /// <summary>
        /// Called when [encoder new image].
        /// </summary>
        /// <param name="framePtr">The frame PTR.</param>
        /// <param name="framelenth">The framelenth.</param>
        /// <param name="frameStamp">The frame stamp.</param>
        private void OnEncoderNewImage(IntPtr framePtr, int framelenth, ulong frameStamp)
        {
            bool bWorking = true;

            // Every encoded picture is wrapped, even one that will be ignored. The frame stamp is
            // in 100 ns ticks, the unit TimeSpan uses directly.
            h264Frame = new H264Frame(framePtr, framelenth, new TimeSpan((long)frameStamp), m_memoryBufferPool, FrameRate, 1, m_ssrc);
            // Scales the stamp by the 90 kHz RTP clock and divides by the frame rate. For example,
            // stamp 60 at 30 fps gives 180000. BuildRtpInfo reports the latest value on the next
            // Start.
            m_rtpTimestamp = (uint)((frameStamp * 90000) / Convert.ToUInt64(FrameRate));

            // Frames that arrive while the stream is stopped or mid-restart go no further than
            // this point, and are released here.
            if (!m_isRunning || m_isRestarting)
            {
                h264Frame.Dispose();
                h264Frame = null;
                return;
            }

            if (useLeakyBucket)
            {
                // A true result means the bucket took the frame, and it is not disposed here.
                bWorking = LeakyBucket.AddFrameToBuffer(h264Frame);
                // False means the bucket's buffer is full, so the frame is dropped.
                if (!bWorking)
                {
                    // count the number of dropped frames, outside output buffer
                    bufferOutFullCount++;

                    // At most one warning per 3 seconds of the shared lastLogTime. Each warning
                    // reports the drops since the last one, so counts of 40 and then 55 log 15.
                    if (lastLogTime + 3000 < stopwatch.ElapsedMilliseconds)
                    {
                        Log.LogWarning(String.Format("Stream buffer is full. {0} images dropped", bufferOutFullCount - lastLoggedDropCount2));
                        lastLoggedDropCount2 = bufferOutFullCount;
                        lastLogTime = stopwatch.ElapsedMilliseconds;
                    }

                    // The encoder is also told to drop one frame, under the same lock used by
                    // PutImage and the drain loops.
                    lock (m_internalLock)
                        h264Encoder.DropFrames(1, out frameStamp);

                    // The dropped frame has no other holder, so it is released here.
                    h264Frame.Dispose();
                    h264Frame = null;
                    return; // buffer full, send back buffer with no response
                }
            }
            else
            {
                // Without the bucket, each frame's packets go out immediately, numbered from
                // m_rtpSequenceNumber, and then the frame is released.
                SendCurrentFrame(h264Frame);
                h264Frame.Dispose();
                h264Frame = null;
            }
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        /// <param name="playParams">parameter_1: KeyframesInterval, parameter_2: Bitrate</param>
        /// <remarks>
        /// </remarks>
        public void Start(MediaParams playParams)
        {
            // Update Keyframes interval and bitrate
            if (playParams.KeyframesInterval < FrameRate)
            {
                // An interval shorter than the frame rate keeps the previous interval. At 30 fps,
                // a request of 10 is replaced and a request of 60 is kept.
                playParams.KeyframesInterval = m_playParams.KeyframesInterval;
            }

            if (playParams.Bitrate < 100)
            {
                // Bit rates below 100 count as unset and keep the current value. The caller's
                // object is changed here and then becomes m_playParams.
                playParams.Bitrate = m_playParams.Bitrate;
            }

            m_playParams = playParams;

            // Start reads m_playParams for both the bucket and the encoder configuration, so it
            // must be assigned first.
            Start();
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        /// <remarks>
        /// </remarks>
        public override void Start()
        {
            lock (m_internalLock)
            {
                // Being already running is only logged; the handler check below decides whether to
                // stop first.
                if (m_isRunning)
                {
                    Log.LogInformation("Encoder " + m_rtspUrlPath + " already started.");
                }

                // verify that encoder instance is not already running
                if (encoderNewImage != null)
                {
                    // A non-null handler means an earlier Start was not followed by Stop. Stop
                    // runs under the same re-entrant lock, then a 100 ms pause follows.
                    Log.LogWarning("Encoder " + m_rtspUrlPath + " already started or instantiated. Stopping previous instance.");
                    Stop();
                    // wait small amount for encoder to stop
                    Thread.Sleep(100);
                }

                // A new bucket is built on every Start, because Stop disposes the old one.
                // Math.Round rounds halves to even, so an interval of 2.5 becomes 2 and 3.5
                // becomes 4.
                if (useLeakyBucket)
                {
                    // configure leaky bucket for proper averaging
                    LeakyBucket = new H264LeakyBucket(SendPacketCallback, Convert.ToInt32(Math.Round(m_playParams.KeyframesInterval)), m_playParams.Bitrate, m_masterDispatcher, 1, FrameRate);
                }
                
                // create random ssrc for stream
                m_ssrc = m_randomNumberGenerator.Next();

                // After the Stop above, this holds on every Start, so the handler is attached
                // exactly once per Start and Stop removes it again.
                if (encoderNewImage == null)
                {
                    // set up new image event handler
                    encoderNewImage = OnEncoderNewImage;
                    h264Encoder.NewImageHandler += encoderNewImage;                 
                }
                else
                {
                    Log.LogWarning("Encoder " + m_rtspUrlPath + " handler already set.");
                }

                // Configure Encoder   
                int retVal = h264Encoder.ConfigureEncoder(m_playParams.Bitrate, Convert.ToInt32(Math.Round(m_playParams.KeyframesInterval)),
                        1,     //is important to be smaller than 5 frames
                        FrameRate, 1,      // number of fields || ?
                        m_encoderProfile);

                // A configure failure is only logged; the encoder is still started and the stream
                // is still marked running.
                if (retVal != 0)
                    Log.LogError("Configure encoder " + m_rtspUrlPath + " FAILED! return value: " + retVal);
                else
                    Log.LogDebug("Configure encoder " + m_rtspUrlPath + " successful! \t" + m_playParams.Bitrate + "Kbps" + " \tinterval=" + Convert.ToInt32(Math.Round(m_playParams.KeyframesInterval)) + " \t" + FrameRate + "FPS" + " \ttime=" + stopwatch.ElapsedMilliseconds);

                // start encoder
                bool bResult = h264Encoder.StartEncoder();
                // A start failure is also only logged, and m_isRunning is still set below.
                if (!bResult)
                {
                    Log.LogError("Start encoder " + m_rtspUrlPath + " FAILED!");
                }

                // Picks a random initial sequence number; Next(0, 65535) yields 0 to 65534.
                // BuildRtpInfo then publishes it with the last computed RTP timestamp for the PLAY
                // response.
                m_rtpSequenceNumber = (ushort) m_randomNumberGenerator.Next(0, 65535);
                BuildRtpInfo();
                // Set last, so PutImage and the callback accept frames only once everything above
                // is in place.
                m_isRunning = true;

                Log.LogInformation("Encoder " + m_rtspUrlPath + " started.");
            }
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        /// <remarks>
        /// </remarks>
        public override void Stop()
        {
            lock (m_internalLock)
            {
                // If a Reconfigure is under way, this polls every 100 ms, up to m_restartTimeout
                // (5000 ms, so 50 checks), for it to finish, releasing the lock while it waits so
                // the restart can complete. The flag is cleared afterwards either way.
                if (m_isRestarting)
                {
                    // wait for restart to finish
                    int i = 0;
                    for (; i < m_restartTimeout; i += 100)
                    {
                        if (!m_isRestarting)
                        {
                            break;
                        }
                        Monitor.Wait(m_internalLock, 100);
                    }
                    // Reaching 5000 means the flag never cleared within the timeout.
                    if (i >= m_restartTimeout)
                    {
                        Log.LogWarning("Encoder " + m_rtspUrlPath + " restart timed out!");
                    }
                    m_isRestarting = false;
                }
                // Cleared before draining, so the callback and PutImage stop taking frames during
                // teardown.
                m_isRunning = false;
                
                // force stream buffer become signaled, clean video input			
                for (int i = 0; i <( NBuffers * 1000 / FrameRate); ++i)
                {
                    // The drain loop runs at most NBuffers * 1000 / FrameRate passes with 1 ms
                    // pauses. For example, 8 buffers at 25 fps gives 320 passes.
                    int freeBufferCount1 = 0;
                    int freeBufferCount2 = 0;

                    // test output buffer
                    freeBufferCount1 = h264Encoder.GetFreeBufferCount(out freeBufferCount2);

                    // When all NBuffers are free, nothing is left to drop.
                    if (freeBufferCount1 == NBuffers) // if ring buffer is empty
                    {
                        break;
                    }

                    ulong timeStampInHundredNanoseconds = 0;

                    // drop all image in input, maybe signaled then just in case clean it
                    // drop all image in output
                    if (h264Encoder.DropFrames(NBuffers - freeBufferCount1, out timeStampInHundredNanoseconds))
                    {
                        // A true result from DropFrames also ends the drain; false retries after 1
                        // ms.
                        break;  // end this loop in dropped fail
                    }

                    Thread.Sleep(1);
                }

                // stop encoder
                if (!h264Encoder.StopEncoder())
                {
                    // A failed stop is only logged; deconfiguration and unhooking still run.
                    Log.LogWarning("Encoder " + m_rtspUrlPath + " failed to stop correctly.");
                }

                //deconfigure encoder to avoid sending frames while stream is stopped
                h264Encoder.DeConfigureEncoder();

                // disconnect image notification 
                h264Encoder.NewImageHandler -= encoderNewImage;
                // Cleared so the next Start finds no handler and attaches a new one without
                // calling Stop first.
                encoderNewImage = null;

                // Destroy Leaky Bucket
                if (LeakyBucket != null)
                {
                    // The bucket is disposed here and rebuilt by the next Start.
                    LeakyBucket.Dispose();
                    LeakyBucket = null;
                }
            }
            
            Log.LogInformation("Encoder " + m_rtspUrlPath + " stopped.");
        }

        /// <summary>
        /// Retrieved current encoder configuration parameters. FrameRate is retieved also.
        /// </summary>
        /// <param name="bitrate">value used by encoder</param>
        /// <param name="keyFrameInterval">value used by encoder</param>
        /// <param name="frameRate">fram rate of encoding and stream</param>
        /// <returns>success status</returns>
        public bool GetConfiguration(out int bitrate, out int keyFrameInterval, out int frameRate)
        {
            bitrate = m_playParams.Bitrate;
            // Convert.ToInt32 rounds the float interval to the nearest integer with halves to
            // even, matching the Math.Round used when configuring.
            keyFrameInterval = Convert.ToInt32(m_playParams.KeyframesInterval);
            frameRate = FrameRate;
                     
			// The out values are filled in every case; the result only tells whether a stream is
			// running or restarting.
			return m_isRunning || m_isRestarting;
        }

        /// <summary>
        /// Reconfigures the specified play parameters.
        /// </summary>
        /// <param name="playParams">The play parameters.</param>
        /// <param name="frameRate">The frame rate.</param>        
        /// <param name="encoderProfile">The encoder profile.</param>
        /// <returns></returns>
        public bool Reconfigure(MediaParams playParams, int frameRate, EncoderProfile encoderProfile)
        {
            bool retVal = false;

            lock (m_internalLock)
            {
                // Only a running stream that is not already restarting can be reconfigured;
                // otherwise nothing changes.
                if (!m_isRunning || m_isRestarting)
                {
                    return false;
                }
                // mark this encoder as restarting
                m_isRestarting = true;

                // force stream buffer become signaled, clean video input			
                for (int i = 0; i < (NBuffers * 1000 / FrameRate); ++i)
                {
                    // Same drain as in Stop. The bound uses the old FrameRate, because the new
                    // rate is applied only after the encoder stops.
                    int freeBufferCount1 = 0;
                    int freeBufferCount2 = 0;

                    // test output buffer
                    freeBufferCount1 = h264Encoder.GetFreeBufferCount(out freeBufferCount2);

                    if (freeBufferCount1 == NBuffers) // if ring buffer is empty
                    {
                        break;
                    }

                    ulong timeStampInHundredNanoseconds = 0;

                    // drop all image in input, maybe signaled then just in case clean it
                    // drop all image in output
                    if (h264Encoder.DropFrames(NBuffers - freeBufferCount1, out timeStampInHundredNanoseconds))
                    {
                        break;  // end this loop in dropped fail
                    }

                    Thread.Sleep(1);
                }

                // Only a successful stop deconfigures the encoder and clears m_isRunning. On
                // failure m_isRunning stays true, while m_isRestarting still blocks incoming
                // frames.
                if (h264Encoder.StopEncoder() == true)
                {
                    h264Encoder.DeConfigureEncoder();

                    m_isRunning = false;
                }
                else
                {
                    Log.LogError("Stop encoder " + m_rtspUrlPath + " failed!");
                }
            }

            //allow time for stills to be visualized on client side
            Thread.Sleep(100);

            //allow for a frame rate change per stream during restart            
            //this is done to avoid stopping and restarting the streaming server
            //which will affect all running RTSP streams when a parameter is changed on one
            FrameRate = frameRate;

            // Update Keyframes interval and bitrate
            if (playParams.KeyframesInterval < FrameRate)
            {
                // The check compares against the new frame rate. When going from 15 to 30 fps, a
                // requested interval of 20 is rejected and the old one is kept.
                playParams.KeyframesInterval = m_playParams.KeyframesInterval;
            }

            if (playParams.Bitrate < 100)
            {
                // Same bit-rate floor of 100 as Start.
                playParams.Bitrate = m_playParams.Bitrate;
            }

            m_encoderProfile = encoderProfile;

            // From here on, GetConfiguration and BitRate report the new values, even before the
            // encoder restarts.
            m_playParams = playParams;
                        
            lock (m_internalLock)
            {
                // Start recreates the bucket, but here it is reconfigured in place with the
                // rounded interval, the bit rate and the new frame rate.
                if (useLeakyBucket)
                {
                    // reconfigure leaky bucket for proper averaging
                    LeakyBucket.Reconfigure(Convert.ToInt32(Math.Round(m_playParams.KeyframesInterval)), m_playParams.Bitrate, 1, FrameRate);
                }

                // A configuration failure is logged as a warning, and the encoder is started
                // anyway.
                int retVal1 = h264Encoder.ConfigureEncoder(m_playParams.Bitrate, Convert.ToInt32(Math.Round(m_playParams.KeyframesInterval)),
                        1,     //is important to be smaller than 5 frames
                        FrameRate, 1,      // number of fields || ?
                        m_encoderProfile);

                if (retVal1 != 0)
                    Log.LogWarning("Reconfigure encoder " + m_rtspUrlPath + " failed!." + " Return value: " + retVal1);

                // start encoder
                retVal = h264Encoder.StartEncoder();
                // The start result becomes the method's result. Only success sets m_isRunning back
                // to true, so a failed restart leaves the stream stopped with the bucket still
                // present.
                if (!retVal)
                {
                    Log.LogError("Restart encoder " + m_rtspUrlPath + " failed!");
                }
                else
                {
                    m_isRunning = true;
                }
            }

            // Mark end
            m_isRestarting = false;

            return retVal;
        }

        /// <summary>
        /// Puts the image.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="frmLengh">The frm Length.</param>
        /// <param name="imgStamp">The image time stamp.</param>
        /// <returns></returns>
        public bool PutImage(byte[] image, int frmLengh, TimeSpan imgStamp)
        {
            // Frames are refused while stopped or restarting. A buffer whose length differs from
            // frameLengh (height * width * bits / 8) is refused without touching the encoder.
            if (!m_isRunning || m_isRestarting) return false;

            if (frameLengh != frmLengh) return false;

            // retValue only holds the DropFrames result that decides whether to warn; the method's
            // result depends on retVal alone.
            bool retValue = true;

            int retVal = 0;

            // try to add image into encoder
            for (int i = 0; i < (NBuffers / 2); ++i)
            {
                lock (m_internalLock)
                {
                    // Makes up to NBuffers / 2 attempts, for example 4 with 8 buffers. Each
                    // attempt clamps a negative stamp to 0, and recomputing the stamp each time
                    // matters because DropFrames below overwrites imageTicks. With NBuffers below
                    // 2 there are no attempts, retVal stays 0 and the method returns true.
                    imageTicks = (ulong)((imgStamp.Ticks >= 0) ? imgStamp.Ticks : 0);

                    if (m_isRunning)
                        retVal = h264Encoder.PutImage(image, frmLengh, imageTicks);
                }

                // it is ok break
                if (retVal == 0)
                    break;

                // what we do in case of error, we need to drop to clean it
                // remove from input, it can be false and true because the thread signaled
                retValue = h264Encoder.DropFrames(1, out imageTicks);

                // count the number of dropped frames, outside input buffer
                bufferInFullCount++;

                // After the encoder refuses, one frame is dropped and counted. A warning follows
                // only if that drop succeeded, and at most once per second of the shared
                // lastLogTime.
                if (retValue)
                {
                    if (lastLogTime + 1000 < stopwatch.ElapsedMilliseconds)
                    {
                        //log warning message
                        Log.LogWarning("Video encoder " + m_rtspUrlPath + " busy, " + (bufferInFullCount - lastLoggedDropCount) + " images dropped, returned code: " + retVal);
                        lastLoggedDropCount = bufferInFullCount;
                        lastLogTime = stopwatch.ElapsedMilliseconds;
                    }
                }
            }

            // True only if the last attempt was accepted; if every attempt fails, the image is
            // lost.
            return (retVal == 0);
        }

        /// <summary>
        /// Gets and verifies the encoder status counters, for debugging purposes only
        /// </summary>
        /// <param name="encoderStatus">Counters used by encoder to store the encoding and frame rates</param>
        /// <remarks>
        /// </remarks>
        public bool GetEncoderStatus(ref EncoderStatus encoderStatus)
        {
            bool bReturnVal = h264Encoder.GetStatusCounters(ref encoderStatus);

            // Success also needs the encoder to have counted at least one frame, so a just-started
            // encoder reports false even when the counters were read.
            if (bReturnVal && encoderStatus.totalFrames > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        
        #endregion Methods

        #region Private Methods        

        /// <summary>
        /// Builds the RTP info that can be transmitted in the response to a play command
        /// </summary>
        /// <remarks>
        /// </remarks>
        private void BuildRtpInfo()
        {

            // create rtp info
            m_rtpInfo = string.Format("url={0};seq={1};rtptime={2}", m_rtspUrlPath, m_rtpSequenceNumber, m_rtpTimestamp);
        }

        /// <summary>
        /// Stamps each RTP packet of the frame with the next sequence number, sends it, and sums
        /// the payload sizes. The counter is a ushort, so after 65535 it wraps to 0.
        /// </summary>
        private int SendCurrentFrame(H264Frame frame)
        {            
            int nRtpPacketsSize = 0;

            // update sequence number
            foreach (RtpPacket packet in frame.RtpPackets)
            {
                packet.Sequence = m_rtpSequenceNumber;
                nRtpPacketsSize += packet.PayloadSize;

                m_rtpSequenceNumber++;
                // A reference is added for each packet handed to Send, because OnEncoderNewImage
                // disposes the frame right after this returns.
                packet.AddRef();

                Send(new RtpPacketMediaBuffer(packet));
            }

            return nRtpPacketsSize;
        }

        /// <summary>
        /// Sends the packet callback.
        /// </summary>
        /// <param name="packet">The packet.</param>
        private void SendPacketCallback(RtpPacket packet)
        {
            // Packets paced out by the bucket are discarded while the stream is stopped or
            // restarting. This path keeps each packet's sequence number as given and never
            // advances m_rtpSequenceNumber.
            if (!m_isRunning || m_isRestarting) 
            {
                return;
            }

            // A null packet from the bucket is ignored.
            if (packet != null)
            {   
                Send(new RtpPacketMediaBuffer(packet));
            }
            
        }

        #endregion
    }
}
