using System;
using Lantedor.Net.Streaming;

namespace Lantedor.MediaServer
{
    /// <summary>
    /// Rtsp media server uri.
    /// </summary>
    /// <remarks>
    /// Use to manage the various initialization of an Rtsp media sever stream uri.
    /// </remarks>
    public class MediaServerRtspUri : Uri
    {
        /// <summary>
        ///  Format the uri with rtsp://
        /// </summary>
        private static string ReformatUri(string streamUri)
        {
            // Start with rtsp://
            // if not OK
            // if start with / add rtsp://
            // otherwise add rtsp:///
            if (streamUri.StartsWith("rtsp://"))
                return streamUri;
            if (streamUri.StartsWith("/"))
                return "rtsp://" + streamUri;
                
            return "rtsp:///" + streamUri;
        }

        /// <summary>
        ///  Initiates a new instance of the uri class.
        /// </summary>
        /// <param name="streamUri">The absolute uri.</param>
        /// <param name="uriKind">The kind of the uri.</param>
        public MediaServerRtspUri(string streamUri, UriKind uriKind) : base(ReformatUri(streamUri), uriKind)
        {
            
        }

        /// <summary>
        ///  Initiates a new instance of the uri class.
        /// </summary>
        /// <param name="fusionStreamUri">A fusion stream.</param>
        public MediaServerRtspUri(IFusionStreamUri fusionStreamUri) : this(fusionStreamUri.ToString())
        {
        }

        /// <summary>
        ///  Initiates a new instance of the uri class.
        /// </summary>
        /// <param name="streamUri">The absolute uri.</param>
        public MediaServerRtspUri(string streamUri)
            : this(streamUri, UriKind.Absolute)
        {
        }
    }
}
