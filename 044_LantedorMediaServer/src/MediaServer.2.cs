#pragma warning disable 1591
using System.Net.Sockets;
using Lantedor.Net.Streaming.Rtsp;
using Lantedor.Net.Streaming.Rtsp.Rtp.Rtcp;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Common.Workarounds;
using Lantedor.VideoSurveillance.Common.SharedObjects.Rtsp;

namespace Lantedor.MediaServer
{
    public interface IMediaServer
    {
        // Registers a media source to the media server
        void RegisterSource(IMediaSource source, HttpServer httpServer = null);
    }
    
    public interface IMediaBuffer
    {
        byte[] Data { get; }
        int DataLength { get; }
        void Release();
    }

}

#pragma warning restore 1591
