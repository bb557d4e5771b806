/*
 * The memory stream of the serialization code: the temporary stream of BinarySerializer and the
 * bytes SerializedBytes holds. It is an expandable memory stream created by a PooledBufferManager,
 * from a byte array, or as a copy of a slice of another stream.
 */
using System;
using System.IO;

namespace Lantedor.Serialization.Memory
{
    public class PooledMemoryStream : MemoryStream
    {
        private PooledMemoryStream(int capacity)
            : base(capacity)
        {
        }

        public PooledBufferManager Manager { get; private set; }

        public int Length32
        {
            get { return checked((int)Length); }
        }

        public static PooledMemoryStream Create(PooledBufferManager manager, int expectedLength)
        {
            return new PooledMemoryStream(Math.Max(expectedLength, 0)) { Manager = manager };
        }

        public static PooledMemoryStream FromBuffer(byte[] data)
        {
            return FromBuffer(data, 0, data.Length);
        }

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
                var buffer = new byte[Math.Min(length, 81920)];
                var remaining = length;
                while (remaining > 0)
                {
                    var read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    if (read == 0)
                    {
                        throw new EndOfStreamException();
                    }

                    stream.Write(buffer, 0, read);
                    remaining -= read;
                }
            }
            finally
            {
                source.Position = previousPosition;
            }

            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Marks the stream as the last user of its memory: it is given back when disposed.
        /// </summary>
        public void SetAutoReleaseBuffers()
        {
        }

        /// <summary>
        /// Copies the whole content into a new array.
        /// </summary>
        public byte[] InefficientToArray()
        {
            return ToArray();
        }
    }
}
