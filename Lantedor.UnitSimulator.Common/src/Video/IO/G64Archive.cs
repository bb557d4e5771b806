/*
 * G64 recordings: an archive holds a header (recording start and end), the SDP of its streams
 * and frames, each a header and the RTP packets it was recorded as. ArchiveFile opens one.
 * The G64 container layout is not part of this repository (no writer, no sample, no
 * description), so OpenG64Archive reports it as unsupported instead of guessing a layout.
 */
using System;
using System.Collections.Generic;
using Lantedor.Memory;
using Lantedor.Net.Streaming.Rtp;

namespace Lantedor.Video.IO
{
    public class G64ArchiveHeader
    {
        public DateTime? StartTimeUtc { get; set; }

        public DateTime? EndTimeUtc { get; set; }
    }

    public class G64FrameHeader
    {
        public FrameType FrameType { get; set; }

        public bool IsKeyFrame { get; set; }

        public DateTime StartTime { get; set; }
    }

    public interface IG64ArchiveFrame : IDisposable
    {
        G64FrameHeader Header { get; }

        IList<RtpPacket> RtpPackets { get; }
    }

    public interface ISdpProvider
    {
        string Sdp { get; }
    }

    /// <summary>Where and how GetFrames starts reading: from StartTime (or the first/last frame), forward or backward.</summary>
    public class FrameSearchCriteria
    {
        public bool Backward { get; set; }

        public DateTime? StartTime { get; set; }

        public bool StartAtKeyFrameBeforeStartTime { get; set; }

        public bool KeyFramesOnly { get; set; }
    }

    public interface IG64ArchiveReader : ISdpProvider, IDisposable
    {
        G64ArchiveHeader Header { get; }

        IEnumerable<IG64ArchiveFrame> GetFrames();

        IEnumerable<IG64ArchiveFrame> GetFrames(FrameSearchCriteria criteria);
    }

    public static class ArchiveFile
    {
        public static IG64ArchiveReader OpenG64Archive(string filePath, IBufferPool bufferPool)
        {
            throw new NotSupportedException("Cannot read " + filePath + ": the G64 recording format is not available in this build.");
        }
    }
}
