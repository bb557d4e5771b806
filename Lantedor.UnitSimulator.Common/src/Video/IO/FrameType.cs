/*
 * Kinds of media frames read from recordings and files; video kinds share the Video flag so
 * sources can test HasFlag(FrameType.Video).
 */
using System;

namespace Lantedor.Video.IO
{
    [Flags]
    public enum FrameType
    {
        None = 0,
        Video = 1,
        Audio = 2,
        IFrame = Video | 4,
        VideoIFrame = IFrame,
        I = IFrame,
        LantedorVideoFrame = Video | 8,
        RawVideo = Video | 32,
        // A full H.264 frame read from a file is streamed as raw video (its RTP packets as built).
        H264FullFrame = RawVideo
    }
}
