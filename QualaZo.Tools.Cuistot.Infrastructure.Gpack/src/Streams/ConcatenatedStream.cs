using System;
using System.Collections.Generic;
using System.IO;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Streams
{
    /// <summary>
    /// Reads the given streams one after the other, from their current positions, as one stream.
    /// </summary>
    public class ConcatenatedStream : Stream
    {
        private readonly Queue<Stream> m_streams;
        private long m_position;

        public ConcatenatedStream(IEnumerable<Stream> streams)
        {
            m_streams = new Queue<Stream>(streams);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => m_position;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            while (m_streams.Count > 0)
            {
                var read = m_streams.Peek().Read(buffer, offset, count);
                if (read > 0)
                {
                    m_position += read;
                    return read;
                }

                m_streams.Dequeue();
            }

            return 0;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
