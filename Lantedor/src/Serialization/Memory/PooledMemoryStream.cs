/*
 * The memory stream of the serialization code: the temporary stream of BinarySerializer and the
 * bytes SerializedBytes holds. It is a seekable, expandable stream created by a PooledBufferManager,
 * from a byte array, or as a copy of a slice of another stream. Its content lives in a list of
 * PooledBuffer chunks taken from the manager's normal pool as the stream grows; bytes past the
 * length are kept at zero, so a gap left by seeking past the end reads as zeros. Once
 * SetAutoReleaseBuffers was called, Dispose gives the chunks back to the pool; otherwise they are
 * left to the garbage collector. A disposed stream throws ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Lantedor.Serialization.Memory
{
    public class PooledMemoryStream : Stream
    {
        private const int ChunkSize = PooledBufferManager.NormalBufferSize;

        private readonly List<PooledBuffer> m_chunks = new List<PooledBuffer>();
        private long m_length;
        private long m_position;
        private bool m_autoRelease;
        private bool m_disposed;

        private PooledMemoryStream(PooledBufferManager manager) => Manager = manager;

        public PooledBufferManager Manager { get; }

        public int Length32 => checked((int)Length);

        public override bool CanRead => !m_disposed;
        public override bool CanSeek => !m_disposed;
        public override bool CanWrite => !m_disposed;
        public override long Length => Open().m_length;

        public override long Position
        {
            get { return Open().m_position; }
            set { Open().m_position = value >= 0 ? value : throw new ArgumentOutOfRangeException(nameof(value)); }
        }

        public static PooledMemoryStream Create(PooledBufferManager manager, int expectedLength)
        {
            var stream = new PooledMemoryStream(manager);
            stream.Reserve(expectedLength); // a negative expected length reserves nothing
            return stream;
        }

        public static PooledMemoryStream FromBuffer(byte[] data) => FromBuffer(data, 0, data.Length);

        public static PooledMemoryStream FromBuffer(byte[] data, int offset, int count)
        {
            var stream = Create(PooledBufferManager.Default, count);
            stream.Write(data, offset, count);
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Copies length bytes of the source stream, from the given position, into a new stream.
        /// The source position is left as it was.
        /// </summary>
        public static PooledMemoryStream CreateSlice(Stream source, long position, long length)
        {
            var stream = Create(PooledBufferManager.Default, checked((int)length));
            var previousPosition = source.Position;
            try
            {
                source.Position = position;
                stream.SetLength(length);
                // Reads straight into the chunks, at most up to the end of the current chunk.
                for (long done = 0, read; done < length; done += read)
                {
                    read = stream.Chunk(done).ReadFrom(source, (int)(done % ChunkSize), (int)Math.Min(ChunkSize - done % ChunkSize, length - done));
                    if (read == 0)
                        throw new EndOfStreamException();
                }
            }
            finally
            {
                source.Position = previousPosition;
            }

            return stream;
        }

        /// <summary>
        /// Marks the stream as the last user of its memory: it is given back when disposed.
        /// </summary>
        public void SetAutoReleaseBuffers() => m_autoRelease = true;

        /// <summary>
        /// Copies the whole content into a new array.
        /// </summary>
        public byte[] InefficientToArray()
        {
            var data = new byte[Length];
            for (var done = 0; done < data.Length;)
                done += Chunk(done).CopyTo(done % ChunkSize, data, done, data.Length - done);
            return data;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var n = (int)Math.Max(0, Math.Min(count, Length - m_position));
            for (int done = 0, copied; done < n; done += copied, m_position += copied)
                copied = Chunk(m_position).CopyTo((int)(m_position % ChunkSize), buffer, offset + done, n - done);
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (m_position + count > Length)
                SetLength(m_position + count);

            for (int done = 0, copied; done < count; done += copied, m_position += copied)
                copied = Chunk(m_position).CopyFrom((int)(m_position % ChunkSize), buffer, offset + done, count - done);
        }

        public override long Seek(long offset, SeekOrigin origin)
            => Position = offset + (origin == SeekOrigin.Begin ? 0 : origin == SeekOrigin.Current ? Position : Length);

        public override void SetLength(long value)
        {
            Reserve(value);
            // Zeroes what a shrink leaves past the new length, so a later growth reads zeros.
            for (var p = value; p < m_length; p += ChunkSize - p % ChunkSize)
                Chunk(p).Clear((int)(p % ChunkSize));

            m_length = value;
            m_position = Math.Min(m_position, value);
        }

        public override void Flush() { }

        protected override void Dispose(bool disposing)
        {
            if (!m_disposed && m_autoRelease)
                m_chunks.ForEach(chunk => chunk.Release());

            m_chunks.Clear();
            m_disposed = true;
            base.Dispose(disposing);
        }

        private PooledMemoryStream Open() => m_disposed ? throw new ObjectDisposedException(nameof(PooledMemoryStream)) : this;

        private PooledBuffer Chunk(long position) => m_chunks[(int)(position / ChunkSize)];

        // Takes cleared chunks from the manager until they hold at least capacity bytes.
        private void Reserve(long capacity)
        {
            while ((long)Open().m_chunks.Count * ChunkSize < capacity)
            {
                var chunk = Manager.GetBuffer();
                chunk.Clear();
                m_chunks.Add(chunk);
            }
        }
    }
}
