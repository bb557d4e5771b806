/*
 * Carries one of two kinds of server event. Status events set the streaming, connection, URL and
 * session fields. Throughput events set only BytesSent and leave the other fields at their
 * defaults of false, null and 0.
 */
using System;

namespace Lantedor.MediaServer
{
    public class MediaServerStatusEventArgs : EventArgs
    {
        public bool Streaming;
        public bool Connected;
        public string UrlRtsp;
        public string Session;
        public Int32 BytesSent;

        public MediaServerStatusEventArgs(bool streaming, bool connected, string urlRtsp = "", string session = "")
        {
            Streaming = streaming;
            Connected = connected;
            UrlRtsp = urlRtsp;
            Session = session;
        }

        /// <summary>
        /// Leaves UrlRtsp and Session null rather than the empty strings that the status
        /// constructor defaults to.
        /// </summary>
        public MediaServerStatusEventArgs(Int32 bytesSent)
        {
            BytesSent = bytesSent;
        }
    }
}
