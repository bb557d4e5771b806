/*
 * Describes one RTSP stream: its input, stream number, destination, port, session, transport,
 * source URI, start time, active flag and the EncoderInfos of its encoder.
 */
using System;
using System.Text;

namespace Sharp.DualH264Streamer
{
    public class RtspStreamInfos
    {
        public string Destination { get; set; }
        public int Input { get; set; }
        public bool IsActive { get; set; }
        public int Port { get; set; }
        public int SessionID { get; set; }
        public string SourceURI { get; set; }
        public DateTime TimeStarted { get; set; }
        public string Transport { get; set; }
        public int StreamNo { get; set; }
        /// <summary>
        /// Stays null unless set, since it is a plain auto-property of reference type.
        /// </summary>
        public EncoderInfos Encoder { get; set; }
    }
}
