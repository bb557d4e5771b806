/*
 * Builds a text form of each frame sent to a named console output while it is started: a buffer
 * with no zero byte in its used length is decoded as ASCII, otherwise it becomes colon-separated
 * hex. Start and Stop toggle a flag that Send and SendSecondary check first. Both send methods
 * release the args in a finally block, so the frame is freed whether or not the output is running.
 */
using System;

namespace Lantedor.MediaServer
{
    internal class ConsoleMediaOutput : MediaOutput
    {
        string m_name;
        bool m_running;

        public ConsoleMediaOutput(string outputName)
        {
            m_name = outputName;
            m_running = false;
        }

        public override string UniqueId
        {
            // The "console:" prefix keeps these ids apart from other outputs, because MediaOutput
            // equality and hashing use only UniqueId; two console outputs with the same name
            // compare equal.
            get { return "console:" + m_name; }
        }

        public override void Send(MediaSourceArgs args)
        {
            try
            {
                if (!m_running)
                {
                    return;
                }
                string frameString;
                var buffer = args.Buffer;
                // The search covers only the first DataLength bytes, so stale bytes past the used
                // length do not force hex output.
                if (Array.IndexOf(buffer.Data, (byte) 0, 0, buffer.DataLength) == -1)
                {
                    frameString = System.Text.Encoding.ASCII.GetString(args.Buffer.Data, 0, buffer.DataLength);
                }
                else
                {
                    frameString = BytesToHex(buffer.Data, buffer.DataLength);
                }
            }
            finally
            {
                // Releasing in finally also covers the early return when stopped, so the source's
                // buffer is always handed back.
                args.Release();
            }
        }

        public override void SendSecondary(MediaSourceArgs args)
        {
            try
            {
                if (!m_running)
                {
                    return;
                }
                string frameString;
                var buffer = args.Buffer;
                if (Array.IndexOf(buffer.Data, (byte)0, 0, buffer.DataLength) == -1)
                {
                    frameString = System.Text.Encoding.ASCII.GetString(buffer.Data, 0, buffer.DataLength);
                }
                else
                {
                    frameString = BytesToHex(buffer.Data, buffer.DataLength);
                }
            }
            finally
            {
                args.Release();
            }
        }

        public override void Start()
        {
            m_running = true;
        }

        public override void Stop()
        {
            m_running = false;
        }

        /// <summary>
        /// Reads bytes[0] without a length check; Send and SendSecondary only call this after
        /// finding a zero byte within count, so count is at least 1. Example: bytes {0x41, 0x00}
        /// with count 2 gives "41::00".
        /// </summary>
        private static string BytesToHex(byte[] bytes, int count)
        {
            var hex = new System.Text.StringBuilder(bytes.Length);
            hex.Append(bytes[0].ToString("X2"));
            for (var i = 1; i < count; i++)
            {
                hex.Append("::").Append(bytes[i].ToString("X2"));
            }
            return hex.ToString();
        }
    }
}
