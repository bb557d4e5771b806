/*
 * Forwards primary media frames to an RTSP server callback under a fixed identifier, sending RTP
 * over the TCP connection. Each instance takes its name from a static counter, so UniqueId differs
 * per instance. Send only acts after Start. A missing callback or any exception from sending calls
 * Stop, so later frames are dropped until Start is called again. Secondary frames are released
 * without being sent.
 */
using Lantedor.Net.Streaming.Rtsp.Server;

namespace Lantedor.MediaServer
{
    internal class TcpMediaOutput : MediaOutput
    {
        #region fields
        private string m_name;
        private bool m_running;
        private IRtspServerCallback m_callback;
        private int m_identifier;
        /// <summary>
        /// Shared by all instances and incremented once per construction: the first output is named
        /// "tcp: 0", the next "tcp: 1".
        /// </summary>
        private static int m_count = 0;
        #endregion

          #region constructors
        public TcpMediaOutput(IRtspServerCallback callback, int identifier)
        {
            m_callback = callback;
            m_name = "tcp: " + m_count;
            m_running = false;
            m_identifier = identifier;

            m_count++;
        }
        #endregion
    
        #region properties
        /// <summary>
        /// Gets the unique id associated with this output.
        /// </summary>
        public override string UniqueId
        {
            get
            {
                return m_name;
            }
        }
        #endregion

        #region functions
        public override void Send(MediaSourceArgs args)
        {
            try
            {
                if (!m_running)
                {
                    return;
                }

                if (m_callback != null)
                {
                    m_callback.SendData(m_identifier, args.Buffer.Data, 0, args.Buffer.DataLength);
                    // Throughput is reported only after SendData returns without throwing, using
                    // the frame's used length.
                    ThroughputEvent(args.Buffer.DataLength);
                }
                else
                {
                    Stop();
                }
            }
            catch (System.Exception)
            {
                // Any failure stops the output instead of propagating to the source that raised
                // the frame.
                Stop();
            }
            finally
            {
                // Runs on every path, including the stopped return and the caught exception, so
                // the frame is always released once.
                args.Release();
            }

        }

        public override void SendSecondary(MediaSourceArgs args)
        {
            //RTP/TCP doesn't support secondary frames we don't copy the meta data streams.
            args.Release();
        }

        public override void Start()
        {
            m_running = true;
        }

        public override void Stop()
        {
            m_running = false;
        }
        #endregion
   }
}
