/*
 * Declares the contracts for a media server that registers media sources, with an optional HTTP
 * server, and for a byte buffer that exposes its data, its length and a Release call.
 */
#pragma warning disable 1591
using System.Net.Sockets;
using Lantedor.Net.Streaming.Rtsp;
using Lantedor.UnitSimulator.Common.Http;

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
