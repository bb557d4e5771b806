using System;
using System.IO;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Streams
{
    /// <summary>
    /// A read-only window of <c>length</c> bytes of another stream, starting at <c>offset</c>.
    /// The inner stream is left open when the window is disposed.
    /// </summary>
    public class SubStream : Stream
    {
        private readonly Stream m_inner;
        private readonly long m_offset;
        private readonly long m_length;
        private long m_position;

        public SubStream(Stream inner, long offset, long length)
        {
            m_inner = inner ?? throw new ArgumentNullException(nameof(inner));
            m_offset = offset;
            m_length = length;
        }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => m_length;

        public override long Position
        {
            get => m_position;
            set => m_position = value;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var remaining = m_length - m_position;
            if (remaining <= 0)
            {
                return 0;
            }

            m_inner.Seek(m_offset + m_position, SeekOrigin.Begin);
            var read = m_inner.Read(buffer, offset, (int)Math.Min(count, remaining));
            m_position += read;
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Begin: m_position = offset; break;
                case SeekOrigin.Current: m_position += offset; break;
                default: m_position = m_length + offset; break;
            }

            return m_position;
        }

        public override void Flush()
        {
        }

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
