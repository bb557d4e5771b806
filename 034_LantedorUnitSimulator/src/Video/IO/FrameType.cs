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
        H264FullFrame = Video | 16,
        RawVideo = Video | 32
    }
}
