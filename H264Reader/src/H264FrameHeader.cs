/*
 * Holds a fixed description of one H.264 frame: its key-frame flag, its timestamp and its elapsed
 * time, with the elapsed time also given in 90 kHz units.
 */
using Lantedor.Video.IO;
using System;

namespace H264Reader
{
    /// <summary>
    /// H264 frame header
    /// </summary>
    public class H264FrameHeader
    {
        public bool IsKeyFrame { get; private set; }

        /// <summary>
        /// Always reports a full H.264 frame, whatever IsKeyFrame holds.
        /// </summary>
        public FrameType FrameType
        {
            get
            {
                return FrameType.H264FullFrame;
            }
        }

        /// <summary>
        /// Gets the timestamp of the frame.
        /// </summary>
        public DateTime Timestamp { get; private set; }

        /// <summary>
        /// Gets the elapsed time of the frame.
        /// </summary>
        public TimeSpan Elapsed { get; private set; }

        /// <summary>
        /// Gets the elapsed time in 90 kHz RTP clock units.
        /// </summary>
        public uint RtpElapsed
        {
            get
            {
                // The cast truncates the fraction, so 0.5 seconds gives 45000.
                return (uint)(Elapsed.TotalSeconds * 90000);
            }
        }

        public H264FrameHeader(bool isKeyFrame, DateTime timestamp, TimeSpan elapsed)
        {
            IsKeyFrame = isKeyFrame;            
            Timestamp = timestamp;
            Elapsed = elapsed;            
        }
    }
}
