/*
 * Plays a recorded archive file as an endless real-time stream of one media type. Start opens the
 * file, picks a random starting sequence number and queues the first ProcessFrameTask on the
 * thread pool. Each task sends the current frame, moves the enumerator on (wrapping to the file
 * start) and re-arms the CCR timer with the wait before the next frame; the timer's callback then
 * queues the next task. The sequence number, timestamp and enumerator are shared state guarded by
 * m_internalLock, while m_isRunning lets Stop end this cycle at the next tick or task.
 * MediaDescription opens the file separately, once, to build and cache the SDP text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Lantedor.Concurrency.Tools;
using Lantedor.MediaServer;
using Lantedor.Memory;
using Lantedor.Net.Streaming.Rtp;
using Lantedor.Net.Streaming.Sdp;
using Lantedor.UnitSimulator.Utilities;
using Lantedor.Video.IO;
using Microsoft.Ccr.Core;

namespace Lantedor.UnitSimulator.Entity
{
    public class G64MediaSource : IMediaSource, IDisposable
    {
        /// <summary>
        /// Serializes Start, Stop, Dispose and every ProcessFrameTask, so a frame is never sent
        /// while the enumerator or buffer pool is being replaced.
        /// </summary>
        private readonly object m_internalLock = new object();

        /// <summary>
        /// File Path where the G64 file is located.
        /// </summary>
        private readonly string m_filePath;

        /// <summary>
        /// The Rtsp URL path for media related to this G64 file.
        /// </summary>
        private readonly string m_rtspUrlPath;

        /// <summary>
        /// Unique source identifier.
        /// </summary>
        private readonly int m_sourceId;

        /// <summary>
        /// Static unique source identifier allocator.
        /// </summary>
        private static int s_sourceIdMgr;

        /// <summary>
        /// Per-instance queue named with m_sourceId; the timer created in the constructor is bound
        /// to it.
        /// </summary>
        private DispatcherQueue m_ccrQueue;
        /// <summary>
        /// Re-armed by PrepareNextFrame after every frame with that frame's delay in ms; OnCcrTimer
        /// is its only callback.
        /// </summary>
        private ICcrTimer m_ccrTimer;
        /// <summary>
        /// Fractional milliseconds carried between frames by GetAntiDriftCalculation; it is below 1
        /// after each call.
        /// </summary>
        private double m_currentDrift;
        private bool m_disposed;
        /// <summary>
        /// Current is the frame that the next ProcessFrameTask sends; a new enumerator replaces it
        /// on every wrap to the file start.
        /// </summary>
        private IEnumerator<IG64ArchiveFrame> m_frameEnumerator;
        private IG64ArchiveReader m_g64File;
        /// <summary>
        /// Volatile because OnCcrTimer reads it without taking m_internalLock.
        /// </summary>
        private volatile bool m_isRunning;
        private MemoryBufferPool m_memoryBufferPool;
        private string m_sessionDescription;
        private readonly Random m_randomNumberGenerator;
        /// <summary>
        /// Stamped on every packet of the next frame; uint arithmetic wraps on overflow, as RTP
        /// timestamps do.
        /// </summary>
        private uint m_rtpTimestamp;
        /// <summary>
        /// Incremented once per packet sent and wraps from 65535 to 0 because it is a ushort.
        /// </summary>
        private ushort m_rtpSequenceNumber;
        private string m_rtpInfo;
        /// <summary>
        /// Set after a missing-file dialog so MediaDescription shows it only once, until a later
        /// read succeeds.
        /// </summary>
        private bool m_isFileNotFound;
        /// <summary>
        /// Compared for exact equality with frame headers in NextFrame and SendCurrentFrame, while
        /// IsVideo and IsAudio only test flags.
        /// </summary>
        private readonly FrameType m_FrameType;

        /// <summary>
        /// False if a IP Camera's RTP time stamps 
        /// were calculated from running timestamp, true otherwise.
        /// </summary>
        protected readonly bool m_useOriginalRtpTimeStamps;

        /// <summary>
        /// The time gap from a loop to the next in the G64 file.
        /// </summary>
        protected uint m_rtpTimeStampGap;

        /// <summary>
        /// The first time stamp value found in the G64 file.
        /// </summary>
        protected uint m_firstRtpTimeStamp;

        /// <summary>
        /// The time stamp multiplier which multiplies the gap value with the number of loops which the G64 file has passed.
        /// </summary>
        protected uint m_rtpTimeStampMultiplier;

        /// <summary>
        /// The time stamp value of the previous packet.
        /// </summary>
        protected DateTime m_rtpReceptionTimePrevious;

        /// <summary>
        /// The last time stamp value from delta calculation in ms.
        /// </summary>
        protected int m_lastTimerCalculated;

        #region Properties

        /// <summary>
        /// Url path used to fetch particular media
        /// </summary>
        public override string ContentBaseUrlPath
        {
            get { return m_rtspUrlPath; }
        }

        /// <summary>
        /// Get and set the Frame Rate of the source
        /// </summary>
        public override int FrameRate { get; set; }

        /// <summary>
        /// Get and set the Sampling Rate of the source
        /// </summary>
        public override int SamplingRate { get; set; }

        /// <summary>
        /// Get and set the current Bits Per Sample of the source
        /// </summary>
        public override int BitsPerSample { get; set; }

        /// <summary>
        /// Media description used to tell the clients of available media
        /// </summary>
        public override string MediaDescription
        {
            get
            {
                // The SDP is built once and cached. While the file is missing or has no SDP it
                // stays null, so every later read tries to open the file again.
                if (string.IsNullOrEmpty(m_sessionDescription))
                {
                    IG64ArchiveReader g64File = null;
                    try
                    {
                        // The path value "Math" selects a built-in description with an H264 video
                        // track and a G711 audio track instead of reading a file.
                        if ("Math".CompareTo(m_filePath) != 0)
                        {
                            // Opened without a buffer pool just to read the SDP; the finally block
                            // disposes it whether parsing succeeds or not.
                            g64File = ArchiveFile.OpenG64Archive(m_filePath, null);

                            string sdpString = g64File.Sdp;
                            // An empty SDP shows a dialog and leaves the cache null, so this read
                            // returns null and the next one tries again.
                            if (sdpString.Length == 0)
                            {
                                MessageBox.Show("Cannot retrieve SDP info for " + (IsVideo() ? "video" : "audio"),
                                                "SDP Missing", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            }
                            else
                            {
                                var sessDesc = SessionDescriptor.Parse(sdpString);

                                // Adjust video framerate eventually provided by the user
                                foreach (MediaDescriptor mediaDesc in sessDesc.Media)
                                {
                                    // Any framerate attribute is replaced by the FrameRate
                                    // property, formatted with the invariant culture so that the
                                    // text does not depend on the machine's locale.
                                    if (mediaDesc.Attributes.Keys.Contains("framerate"))
                                    {
                                        mediaDesc.Attributes["framerate"] =
                                            FrameRate.ToString(CultureInfo.InvariantCulture);
                                    }
                                }

                                m_sessionDescription = sessDesc.ToString();
                                m_isFileNotFound = false;
                            }
                        }
                        else
                        {
                            m_sessionDescription = "v=0" + Environment.NewLine +
                                                   "o=- 0 0 IN" + Environment.NewLine +
                                                   "s=IP CAMERA - Cam - 01" + Environment.NewLine +
                                                   "t=634684682675150000 634684687781750000" + Environment.NewLine +
                                                   "c=IN IP4 0.0.0.0" + Environment.NewLine +
                                                   "i=IP CAMERA - Cam - 01" + Environment.NewLine +
                                                   "m=video 0 RTP/AVP 96" + Environment.NewLine +
                                                   "a=control:*" + Environment.NewLine +
                                                   "a=rtpmap:96 H264/90000" + Environment.NewLine +
                                                   "a=X-compression:29 LantedorH264" + Environment.NewLine +
                                                   "a=X-SupportSmoothReverse:True" + Environment.NewLine +
                                                   "a=fmtp:96 packetization-mode=1; profile-level-id=420029; sprop-parameter-sets=Z0KADYiLQLBLQgAADhAAAr8gCAA=,aM44gA==" + Environment.NewLine +
                                                   "m=audio 0 RTP/AVP 0" + Environment.NewLine +
                                                   "a=control:*" + Environment.NewLine +
                                                   "a=X-compression:210 G711";
                            m_isFileNotFound = false;
                        }
                    }
                    catch (DirectoryNotFoundException)
                    {
                        // Only the first failure in a row shows a dialog; later reads while the
                        // file stays missing return null without one.
                        if (!m_isFileNotFound)
                        {
                            m_isFileNotFound = true;
                            MessageBox.Show("Cannot retrieve media file at path: " + m_filePath, "Media File Missing",
                                            MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                    }
                    catch (FileNotFoundException)
                    {
                        if (!m_isFileNotFound)
                        {
                            m_isFileNotFound = true;
                            MessageBox.Show("Cannot retrieve media file at path: " + m_filePath, "Media File Missing",
                                            MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                    }
                    finally
                    {
                        if (g64File != null)
                        {
                            g64File.Dispose();
                            g64File = null;
                        }
                    }
                }

                // Null when the file could not be opened or had no SDP.
                return m_sessionDescription;
            }
        }

        /// <summary>
        /// Rtp Info is the result of the current state of the Rtp play
        /// </summary>
        public override string RtpInfo
        {
            // Built by Start from the values the first frame will carry; it does not follow later
            // packets.
            get { return m_rtpInfo; }
        }

        #endregion

        #region Methods
        /// <summary>
        /// Creates an instance of G64MediaSource.
        /// </summary>
        /// <param name="rtspUrlPath">The unique rtsp url for which the source player is accessible.</param>
        /// <param name="filePath">The full file path where the .G64 file exists.</param>
        /// <param name="masterDispatcher">The CCR dispatcher.</param>
        /// <param name="frameType">The media's type.</param>
        /// <param name="usesOriginalRtpTimeStamp">True if a IP Camera's RTP time stamps 
        /// were calculated from running timestamp, false otherwise.</param>
        public G64MediaSource(string rtspUrlPath, string filePath, Dispatcher masterDispatcher, FrameType frameType, bool usesOriginalRtpTimeStamp)
        {
            // Interlocked keeps ids unique across instances created on different threads; the id
            // only names this instance's dispatcher queue.
            m_sourceId = Interlocked.Increment(ref s_sourceIdMgr);
            m_rtspUrlPath = rtspUrlPath;
            m_filePath = filePath;
            m_FrameType = frameType;
            
            m_ccrQueue = new DispatcherQueue("G64MediaSourceQueue #" + m_sourceId, masterDispatcher);
            m_isRunning = false;
            m_ccrTimer = CcrTimer.CreateTimer(m_ccrQueue, masterDispatcher, CcrTimer.CcrTimerType.Interleave);

            m_memoryBufferPool = new MemoryBufferPool("G64MediaSource");
            m_randomNumberGenerator = new Random();
            m_useOriginalRtpTimeStamps = usesOriginalRtpTimeStamp;
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs under m_internalLock so teardown cannot interleave with a frame task; Stop takes
        /// the same lock again, which Monitor allows on the same thread. m_disposed is set even
        /// when disposing is false, and CheckDisposed then refuses to restart enumeration.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            lock (m_internalLock)
            {
                if (!m_disposed)
                {
                    if (disposing)
                    {
                        if (m_isRunning)
                        {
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
                m_disposed = true;
            }
        }

        /// <summary>
        /// Hands the next frame to the thread pool instead of running it on the dispatcher thread;
        /// once Stop has cleared m_isRunning, the chain of timers ends here.
        /// </summary>
        private void OnCcrTimer(DateTime dateTime)
        {
            if (!m_isRunning)
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessFrameTask));
        }

        /// <summary>
        /// Starts the playback of the G64 file.
        /// </summary>
        public override void Start()
        {
            // Opening the file, choosing the sequence number and building RtpInfo all happen
            // before m_isRunning is set, so the first task sees them complete.
            lock (m_internalLock)
            {
                // The server starts the source on each viewer's PLAY: a running source goes on for
                // the next viewer (a second frame chain would double the rate).
                if (m_isRunning)
                {
                    return;
                }

                OpenFile();

                // The upper bound of Random.Next is exclusive, so the starting value is 0 to
                // 65534.
                m_rtpSequenceNumber = (ushort)m_randomNumberGenerator.Next(0, 65535);
                BuildRtpInfo();

                m_isRunning = true;
                // The first frame goes out at once; later frames are paced by the timer.
                ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessFrameTask));
            }
        }

        /// <summary>
        /// Stops the playback of the G64 file.
        /// </summary>
        public override void Stop()
        {
            lock (m_internalLock)
            {
                // Clearing the flag first makes any pending timer callback or queued task return
                // without sending.
                m_isRunning = false;

                if (m_g64File != null)
                {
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
            }
        }

        /// <summary>
        /// Drop a determined number of packets. 
        /// This means that the Sequence number will be +=x.
        /// Useful for Packet Sequence verification client side.
        /// </summary>
        /// <param name="nbPackets"></param>
        public void DropPackets(int nbPackets)
        {
            // The ushort addition wraps modulo 65536: dropping 10 at 65530 gives 4, so the next
            // packet sent shows a gap of 10 numbers.
            lock (m_internalLock)
            {
                m_rtpSequenceNumber += (ushort) nbPackets;
            }
        }

        /// <summary>
        /// Calculates a ms value considering a another floating point value.
        /// Adds a the new value to float drift, returning the int 
        /// part and removing the integer part from the drift.
        /// </summary>
        /// <param name="preciseCalculation">Original calculation for the ms value</param>
        /// <returns>An ms value from the sum with the drift (whole part of number only)</returns>
        private int GetAntiDriftCalculation(double preciseCalculation)
        {
            // Example at FrameRate 16: each call gets 62.5, returns 62 and adds 0.5 to the drift.
            // The second call brings the drift to 1.0 and returns 63, so two frames take 125 ms,
            // as at the exact rate.
            var valueOfCalculation = (int)preciseCalculation; // get int part
            m_currentDrift += preciseCalculation - valueOfCalculation; // + decimal part
            if (m_currentDrift >= 1) // is drift > 1?
            {
                // Get whole number
                var whole = (int)Math.Floor(m_currentDrift);
                valueOfCalculation += whole; // add new int to calc
                m_currentDrift -= whole; // take away added part from drift
            }

            return valueOfCalculation;
        }

        /// <summary>
        /// Opens the file and creates a new frame enumerators
        /// </summary>
        private void OpenFile()
        {
            if (m_g64File != null)
            {
                m_g64File.Dispose();
                m_g64File = null;
            }

            // A new pool is created for every open because Stop disposes the previous one; it is
            // handed to the archive reader.
            if (m_memoryBufferPool != null)
            {
                m_memoryBufferPool.Dispose();
            }
            m_memoryBufferPool = new MemoryBufferPool("G64MediaSource");

            m_g64File = ArchiveFile.OpenG64Archive(m_filePath, m_memoryBufferPool);

            // Passing true stores the file's first timestamp as both the starting RTP timestamp
            // and the base for the loop gap.
            SetEnumeratorAtBeginningOfFile(true);
        }

        /// <summary>
        /// Restarts enumeration at the first frame of this source's type, and for video at the
        /// first keyframe, so clients start decoding from a key picture. With initializing false it
        /// is called from NextFrame on each wrap and counts the loops in m_rtpTimeStampMultiplier.
        /// </summary>
        private void SetEnumeratorAtBeginningOfFile(bool initializing = false)
        {
            CheckDisposed();

            if (m_frameEnumerator != null)
            {
                m_frameEnumerator.Dispose();
            }

            m_frameEnumerator = m_g64File.GetFrames().GetEnumerator();
            if (!NextFrame(false))
            {
                throw new Exception("The G64 file provided does not contain any frames for " + (IsVideo() ? "video" : "audio") + "!");
            }

            // Make sure that the current frame is a keyFrame (can be optimized).
            // Anyway, always good to start with keyFrames!
            if (IsVideo())
            {
                while (!m_frameEnumerator.Current.Header.IsKeyFrame)
                {
                    if (!NextFrame(false))
                    {
                        throw new Exception("The G64 file provided does not contain any keyframes !");
                    }
                }
            }

            // Make sure the RTP Time stamp is the first one in the G64 file
            // while initializing, and calculate second value used for timestamp packet validation
            if (initializing == true)
            {
                // FirstOrDefault guards against a frame without packets, which leaves the
                // timestamps at their previous values.
                if (m_frameEnumerator.Current.RtpPackets.FirstOrDefault() != null)
                {
                    m_rtpTimestamp = m_firstRtpTimeStamp =
                        m_frameEnumerator.Current.RtpPackets.First().TimeStamp;
                }
            }
            else
            {
                // calculate RtpTimeStamp gap from file, for Infinity (IP Camera calculated timestamp)
                m_rtpTimeStampMultiplier++;
                // The gap is measured only on the first wrap and reused after that; in
                // camera-timestamp mode PrepareNextFrame adds the gap times the multiplier to the
                // file's timestamps.
                if (m_rtpTimeStampMultiplier == 1)
                {
                    m_rtpTimeStampGap = m_rtpTimestamp - m_firstRtpTimeStamp + (uint)(m_lastTimerCalculated * 90);
                }
            }
        }

        private void CheckDisposed()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        private void BuildRtpInfo()
        {
            // Produces text such as url=cam1;seq=1234;rtptime=5678.
            m_rtpInfo = string.Format("url={0};seq={1};rtptime={2}", m_rtspUrlPath, m_rtpSequenceNumber, m_rtpTimestamp);
        }

        /// <summary>
        /// Return bool if source type is video
        /// </summary>
        /// <returns></returns>
        private bool IsVideo()
        {
            // Because of HasFlag, a type carrying both the Video and Audio flags counts as video
            // here.
            return m_FrameType.HasFlag(FrameType.Video);
        }

        /// <summary>
        /// Return bool if source type is audio
        /// </summary>
        /// <returns></returns>
        private bool IsAudio()
        {
            return m_FrameType.HasFlag(FrameType.Audio);
        }

        /// <summary>
        /// Processes the file frames to have the lowest impact on CPU
        /// </summary>
        /// <param name="context">The callback state</param>
        private void ProcessFrameTask(object context)
        {
            // We need to lock this operation so that the ip endpoint set is not changed during the process.
            lock (m_internalLock)
            {
                // A task queued before Stop can still run after it; it returns here without
                // sending.
                if (!m_isRunning)
                {
                    return;
                }

                // Grab the time
                m_rtpReceptionTimePrevious = m_frameEnumerator.Current.RtpPackets.First().ReceptionTimestamp;

                // a) Sends the current frame to the clients
                var payloadSize = SendCurrentFrame();

                // b) Prepares the next frame while the current frame is being sent,
                //    this lowers the CPU usage since seek and jump operation are not in real time.
                // Note: We don't read additional frames in advance as it is CPU and memory costly
                //       as seeking may be required and access to the disk too.
                bool foundNext = NextFrame(true);
                // PrepareNextFrame runs only after the enumerator has moved, because it reads
                // timing from the new current frame and compares it with the reception time saved
                // before sending.
                if (foundNext)
                {
                    PrepareNextFrame(payloadSize);
                }
                else
                {
                    // Reached only when two wraps in one call found no frame of this type; the
                    // timer is then not re-armed.
                    throw new Exception("Cannot find a suitable frame to send");
                }
            }
        }

        /// <summary>
        /// Move to the next frame and sets to the beginning if near the end of the file.
        /// </summary>
        /// <param name="setEnumAtBeginningWhenAtEndOfFile">True if set the enumerator to the beggining of the file automatically detecting the EOF</param>
        /// <returns>True if inside the set, False if out of it.</returns>
        private bool NextFrame(bool setEnumAtBeginningWhenAtEndOfFile)
        {
            // Counts wraps to the file start. One wrap is normal looping; a second one in the same
            // call means the file has no frame of this type, and the loop ends with false instead
            // of spinning.
            long EOF = 0;
            do
            {
                // Each frame is disposed as the enumerator leaves it, so only the current frame
                // stays open.
                if (m_frameEnumerator.Current != null)
                {
                    m_frameEnumerator.Current.Dispose();
                }

                // Only ProcessFrameTask passes true. The calls from SetEnumeratorAtBeginningOfFile
                // pass false, which keeps a restart from recursing into another restart.
                if (!m_frameEnumerator.MoveNext())
                {
                    if (!setEnumAtBeginningWhenAtEndOfFile)
                    {
                        return false;
                    }
                    SetEnumeratorAtBeginningOfFile(false);
                    EOF++;
                }
            } while (m_frameEnumerator.Current.Header.FrameType != m_FrameType &&
                     EOF < 2);
            // True means Current holds a frame of exactly this source's type.
            return EOF < 2;
        }

        /// <summary>
        /// Send the current frame down the stream.
        /// </summary>
        /// <returns>Size of the rtp packets that were sent</returns>
        private int SendCurrentFrame()
        {
            int payloadSize = 0;
            IG64ArchiveFrame currentFrame = m_frameEnumerator.Current;

            // A frame of another type sends nothing and returns 0, which for audio gives a
            // timestamp step of zero and a zero delay.
            if (currentFrame.Header.FrameType == m_FrameType)
            {
                // Send all the payloads over the network
                foreach (RtpPacket p in currentFrame.RtpPackets)
                {
                    // The file's header values are overwritten. All packets of one frame share
                    // m_rtpTimestamp, while sequence numbers rise by one per packet: three packets
                    // starting at 100 get 100, 101 and 102.
                    p.Sequence = m_rtpSequenceNumber;
                    p.TimeStamp = m_rtpTimestamp;
                    payloadSize += p.PayloadSize;

                    // Increment the rtp header fields
                    m_rtpSequenceNumber++;
                    // The frame is disposed when NextFrame moves past it, so each packet takes its
                    // own reference before it is passed to Send.
                    p.AddRef();
                    Send(new RtpPacketMediaBuffer(p));
                }
            }
            return payloadSize;
        }

        /// <summary>
        /// Calculates the Timestamp for the next packet.
        /// </summary>
        private void PrepareNextFrame(int payloadSize)
        {
            // The wait in ms before the next frame's task runs.
            int delta; // ms value to send to the delegate at the end (used for timer)
            if (IsVideo())
            {
                // Camera-timestamp mode reuses the file's timestamps, shifted by one loop gap per
                // wrap, and waits as long as the recorded reception times were apart.
                if (m_useOriginalRtpTimeStamps) // if camera calculated
                {
                    // Calculate the new time stamp then put the frame on the waiting queue
                    IG64ArchiveFrame nextFrame = m_frameEnumerator.Current; // should be set by NextFrame()
                    // Example: a file timestamp of 9000, a gap of 180000 and two wraps give 9000 +
                    // 360000 = 369000.
                    m_rtpTimestamp = nextFrame.RtpPackets.First().TimeStamp + (m_rtpTimeStampGap * m_rtpTimeStampMultiplier);

                    TimeSpan deltaRtpT = nextFrame.RtpPackets.First().ReceptionTimestamp - m_rtpReceptionTimePrevious;
                    // Gaps of 1 ms or less, such as frames received together or the backward jump
                    // at a file wrap, fall back to the previous delay instead of a zero or
                    // negative one.
                    if (deltaRtpT.TotalMilliseconds > 1)
                    {
                        delta = (int)deltaRtpT.TotalMilliseconds;
                    }
                    else
                    {
                        // last timer from previous calculation if present
                        delta = m_lastTimerCalculated;
                    }                    
                }
                else
                {
                    // Calculate the new time stamp then put the frame on the waiting queue
                    // Timestamp: time_interval (ms) * clockfreq (90Khz for Video)
                    // Note that camera may not do this correctly when loss of frame happens,
                    // All timestamp calculations calculated natively are found not necessary where not providing a G64 file with missing
                    // information, apparently the time between frames being send.
                    m_rtpTimestamp += (uint)(1000D / FrameRate * 90);
                    // Example at FrameRate 16: the timestamp step is (uint)(62.5 * 90) = 5625 ticks
                    // of the 90 kHz clock, while the delay alternates between 62 and 63 ms through
                    // the drift correction.
                    delta = GetAntiDriftCalculation(1000D / FrameRate);
                }

                // assign delta to last calculated value
                m_lastTimerCalculated = delta;
            }
            else
            {
                // Compute smallest timestamp increment as numSamples/SamplingRate (in seconds)
                m_rtpTimestamp += (uint)((8 * payloadSize) / BitsPerSample);
                // Audio advances by the number of samples in the payload. Example: 160 bytes at 8
                // bits per sample add 160 to the timestamp, and at 8000 Hz the delay is
                // 8000*160/(8000*8) = 20 ms.
                delta = (int)(8000D * payloadSize / (SamplingRate * BitsPerSample));
            }

            // Null after Dispose, in which case no further frame is scheduled.
            if (m_ccrTimer != null)
            {
                m_ccrTimer.EnqueueTimer(delta, OnCcrTimer);
            }
        }
        #endregion
    }
}
