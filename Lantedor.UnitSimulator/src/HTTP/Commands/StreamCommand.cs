using System;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;

namespace Lantedor.UnitSimulator.Http.Commands
{
    public class StreamCommand : Command
    {
        public enum CodecType
        {
            hevc,
            h264,
            mpeg4,
            mjpeg,
            pcm,
            g711,
            g721,
            g723
        }

        public enum EntityType
        {
            VideoInput,
            VideoOutput,
            AudioInput,
            AudioOutput
        }

        /// <summary>
        /// Video input or output
        /// </summary>
        public EntityType Type { get; set; }

        /// <summary>
        /// The codec to stream
        /// </summary>
        public CodecType Codec { get; set; }

        /// <summary>
        /// The 1 based instance number we want to stream
        /// </summary>
        public int InputNumber { get; set; }

        /// <summary>
        /// The stream to send or receive
        /// </summary>
        public int StreamNumber { get; set; }

        public StreamCommand(HttpContext context)
            :
            base(context)
        {
            Codec = CodecType.h264;
            InputNumber = 1;
            StreamNumber = 1;
        }
    }
}
