using System;
using System.IO;
using System.Text;

namespace Lantedor.LicensePlateManagement.Sharp.Common.IO.Http
{
    /// <summary>
    /// Reads the parts of a multipart HTTP stream: boundary lines, part headers and part bodies.
    /// </summary>
    public class MultipartStreamReader : IDisposable
    {
        private readonly Stream m_stream;
        private readonly string m_boundary;
        private int m_peeked = -1;

        public MultipartStreamReader(Stream stream, string boundary)
        {
            m_stream = stream;
            m_boundary = "--" + boundary;
        }

        public bool Eof { get; private set; }

        /// <summary>
        /// Skips to the line after the next boundary; false at the end of the stream.
        /// </summary>
        public bool MoveToBoundary()
        {
            string line;
            while ((line = ReadLine()) != null)
            {
                if (line.StartsWith(m_boundary, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        public string ReadContentType()
        {
            return ReadHeader("Content-Type");
        }

        public uint ReadContentLength()
        {
            return uint.TryParse(ReadHeader("Content-Length"), out uint length) ? length : 0;
        }

        /// <summary>
        /// Skips the line ends before the next part body.
        /// </summary>
        public void MoveToNextNonEmptyLine()
        {
            int value;
            while ((value = Peek()) == '\r' || value == '\n')
            {
                Read();
            }
        }

        public int ReadBytes(byte[] buffer, int offset, int count)
        {
            int read = 0;
            if (count > 0 && m_peeked >= 0)
            {
                buffer[offset] = (byte)Read();
                read = 1;
            }

            while (read < count)
            {
                int n = m_stream.Read(buffer, offset + read, count - read);
                if (n == 0)
                {
                    Eof = true;
                    break;
                }

                read += n;
            }

            return read;
        }

        public void Dispose()
        {
            m_stream.Dispose();
        }

        private string ReadHeader(string name)
        {
            string line;
            while (!string.IsNullOrEmpty(line = ReadLine()))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && string.Equals(line.Substring(0, colon).Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(colon + 1).Trim();
                }
            }

            return null;
        }

        private string ReadLine()
        {
            var line = new StringBuilder();
            int value;
            while ((value = Read()) >= 0)
            {
                if (value == '\n')
                {
                    return line.ToString().TrimEnd('\r');
                }

                line.Append((char)value);
            }

            return line.Length > 0 ? line.ToString() : null;
        }

        private int Peek()
        {
            if (m_peeked < 0)
            {
                m_peeked = m_stream.ReadByte();
                Eof = m_peeked < 0;
            }

            return m_peeked;
        }

        private int Read()
        {
            int value = Peek();
            m_peeked = -1;
            return value;
        }
    }
}
