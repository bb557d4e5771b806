using System;
using System.Collections.Generic;

namespace H264Reader
{
    public interface IH264FrameSource : IDisposable
    {
        // Current keyframe interval of the source in number of frames
        int GetKeyFrameInterval();
        // Current bitrate of the source in Kbps
        int GetBitRate();

        H264Frame Current { get; }
        IEnumerator<H264Frame> GetEnumerator();
        bool MoveNext();
        void Reset();
        int Count();

    }
}
