/*
 * Holds the options of one media request: time window, play speed and scale, a keyframes-only
 * flag, keyframe interval and bit rate. The constructor fills neutral defaults, so a caller only
 * sets what it needs.
 */
using System;

namespace Lantedor.MediaServer
{
    /// <summary>
    /// Parameters of a media request (time range, speed, keyframe interval and bit rate).
    /// </summary>
    public class MediaParams
    {
        /// <summary>
        /// Gets or sets the absolute begin time.
        /// </summary>
        public DateTime AbsoluteBegin { get; set; }

        /// <summary>
        /// Gets or sets the absolute end time.
        /// </summary>
        public DateTime AbsoluteEnd { get; set; }

        /// <summary>
        /// Gets or sets the play speed.
        /// </summary>
        public float Speed { get; set; }

        /// <summary>
        /// Gets or sets the scale.
        /// </summary>
        public float Scale { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether only keyframes are requested.
        /// </summary>
        public bool KeyframesOnly { get; set; }

        /// <summary>
        /// Gets or sets the keyframes interval.
        /// </summary>
        public float KeyframesInterval { get; set; }

        /// <summary>
        /// Gets or sets the bit rate.
        /// </summary>
        public int Bitrate { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MediaParams" /> class with default values.
        /// </summary>
        public MediaParams()
        {
            // The begin and end pair default to the widest DateTime range, meaning no time limit.
            // Speed and scale of 1 mean normal playback.
            AbsoluteBegin = DateTime.MinValue;
            AbsoluteEnd = DateTime.MaxValue;
            Speed = 1f;
            Scale = 1f;
            KeyframesOnly = false;
            // Zero here leaves interval and bit rate unset. The streamer's Start and Reconfigure
            // replace an interval below the frame rate, or a bit rate below 100, with the value
            // already in use.
            KeyframesInterval = 0f;
            Bitrate = 0;
        }
    }
}
