/*
 * A StreamCommand preset for MJPEG: the constructor replaces the base's h264 default and sets 1
 * frame per second at 320×240, all of which callers may change.
 */
using System.Drawing;
using Lantedor.UnitSimulator.Common.Http;

namespace Lantedor.UnitSimulator.Http.Commands
{
    public class JpegStreamCommand : StreamCommand
    {
        public int FrameRate { get; set; }

        public Size Resolution { get; set; }

        public JpegStreamCommand(HttpContext context)
            :
            base(context)
        {
            Codec = CodecType.mjpeg;
            FrameRate = 1;
            Resolution = new Size(320, 240);
        }
    }
}
