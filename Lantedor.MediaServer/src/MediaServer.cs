using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Lantedor.Net.Streaming;
using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Common.Http;

namespace Lantedor.MediaServer
{
    /// <summary>
    /// Root class of the MediaServer namespace.
    /// </summary>
    public class MediaServer : IMediaServer
    {
        private MediaStreamer m_mediaStreamer;
        private RtspServerController m_rtspServerCtrl;
        private readonly IPAddress m_localHost;
        private Logger m_logger;

        public event EventHandler<MediaServerStatusEventArgs> ThroughputChanged;

        /// <summary>
        /// Constructor.
        /// </summary>
        public MediaServer(ServerControllerConfig pConfig, Logger logger)
        {
            m_logger = logger;
            m_mediaStreamer = new MediaStreamer(m_logger);
            m_rtspServerCtrl = new RtspServerController(pConfig, m_mediaStreamer, m_logger);
            m_localHost = pConfig.LocalHost;
        }

        public int SubscribersCount
        {
            get { return m_mediaStreamer.SubscribersCount; }
        }

        /// <summary>
        /// Stops the server and cleans up object references.
        /// </summary>
        public void Stop()
        {
            m_mediaStreamer.Dispose();
            m_mediaStreamer = null;

            m_rtspServerCtrl.Stop();
            m_rtspServerCtrl = null;
        }

        /// <summary>
        ///  Sets event handler to report <see cref="MediaServerStatusEventArgs"/>
        /// </summary>
        public void SetEventHandlers(EventHandler<MediaServerStatusEventArgs> mediaEvent, EventHandler<MediaServerStatusEventArgs> throughputEvent)
        {
            m_rtspServerCtrl.MediaServerStatusChanged += mediaEvent;
            m_rtspServerCtrl.ThroughputChanged += throughputEvent;
            ThroughputChanged += throughputEvent;
        }

        /// <summary>
        /// Start output with a specified transport layer protocol to a specified destination address/port.
        /// </summary>
        public void StartOutput(string rtspUrl, ProtocolType protocolType, IPAddress destinationAddr, ushort destinationPort)
        {
            MediaOutput mediaOutput = MediaOutputFactory.CreateOutput(protocolType, destinationAddr, destinationPort, m_localHost, m_logger);
            mediaOutput.ThroughputChanged += ThroughputChanged;
            m_mediaStreamer.Subscribe(rtspUrl, rtspUrl, mediaOutput);
            m_mediaStreamer.Play(rtspUrl, rtspUrl);
        }

        /// <summary>
        /// Stop output.
        /// All output state are lost and it requires the new connection for the next start.
        /// </summary>
        public void StopOutput(string rtspUrl)
        {
            m_mediaStreamer.Unsubscribe(rtspUrl, rtspUrl);
        }

        /// <summary>
        /// Dynamically registers a new source to the media server and optionally register an HTTP handler for accessing
        /// files served by this media server
        /// </summary>
        /// <param name="source">The media source to register</param>
        /// <param name="httpServer">The HTTP server you want to use for accessing the media source files, leave null if no access to the files
        /// needed over HTTP by this media server</param>
        public void RegisterSource(IMediaSource source, HttpServer httpServer = null)
        {
            if (httpServer != null)
                httpServer.HandleHttpRequest(source.ContentBaseUrlPath, m_rtspServerCtrl.GetRtspHttpHandler());

            m_mediaStreamer.RegisterSource(source);
        }

        /// <summary>
        /// Dynamically unregisters a source from the media server
        /// </summary>
        /// <param name="source">The media source to unregister</param>
        /// <param name="httpServer">The HTTP server you want to use for accessing the media source files, leave null if no access to the files
        /// was needed by this media server</param>
        public void UnregisterSource(IMediaSource source, HttpServer httpServer = null)
        {
            if (httpServer != null)
                httpServer.UnregisterHandler(source.ContentBaseUrlPath);

            m_mediaStreamer.UnregisterSource(source);
        }

        /// <summary>
        /// Enable / disable streaming.
        /// All existing streams are interrupted when streaming is disabled and
        /// NEW streams will not start while streaming is disabled.
        /// </summary>
        public void SetStreaming(bool stream)
        {
            m_mediaStreamer.SetStreaming(stream);
        }

        public bool StreamingEnabled()
        {
            return m_mediaStreamer.StreamingEnabled();
        }

        /// <summary>
        ///  Gets the streams currently available from this media server
        /// </summary>
        /// <param name="streamsList">Output list where all the streams (absolute urls) will be filled in</param> 
        /// <returns>false if the streams could not be fetched, true otherwise.  The streames list will be empty if no streams are available</returns>
        public bool GetStreamsList(out List<Tuple<int, string, IPEndPoint, string, DateTime, bool>> streamsList)
        {
            return m_rtspServerCtrl.GetStreamsList(out streamsList);
        }
    }
}
