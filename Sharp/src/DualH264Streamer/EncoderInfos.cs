/*
 * Holds an encoder's bit rate, frame rate, key-frame interval and name as settable properties.
 */
namespace Sharp.DualH264Streamer
{
    public class EncoderInfos
    {
        public int BitRate { get; set; }
        public int FrameRate { get; set; }
        public int KeyFrameInterval { get; set; }
        public string Name { get; set; }
    }
}
