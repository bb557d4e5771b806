/*
 * Holds the parameters for IMediaSource.Start. The defaults are an unbounded time range from
 * DateTime.MinValue to MaxValue, speed and scale of 1, all frames rather than keyframes only, and
 * a zero keyframe interval and bitrate.
 */
using System;

namespace Lantedor.MediaServer
{
    /// <summary>
    /// Class wrapping playback parameters
    /// </summary>
    public class MediaPlaybackParams
    {
        public DateTime AbsoluteBegin { get; set; }
        public DateTime AbsoluteEnd { get; set; }
        public float Speed { get; set; }
        public float Scale { get; set; }
        public Boolean KeyframesOnly { get; set; }
        public float KeyframesInterval { get; set; }
        public Int32 Bitrate { get; set; }

        public MediaPlaybackParams()
        {
            AbsoluteBegin = DateTime.MinValue;
            AbsoluteEnd = DateTime.MaxValue;
            Speed = 1.0F;
            Scale = 1.0F;
            KeyframesOnly = false;
            KeyframesInterval = 0.0F;
            Bitrate = 0;
        }
    }
}
