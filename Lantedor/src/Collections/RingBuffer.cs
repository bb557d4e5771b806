using System;

namespace Lantedor.Collections
{
    /// <summary>
    /// A memory-conscious, indexable array-based "circular" FIFO buffer. Writing is always allowed, and will advance the start position as required. 
    /// Always stores data sequentially in a 0-based, zero-allocation array.
    /// </summary>
    /// <seealso cref="Lantedor.Collections.CircularList&lt;T&gt;" />
    public class RingBuffer<T>
    {
        #region Constants

        internal const int MaxBufferLength = 2146435071;

        private const int GrowFactor = 2; // Double size when reallocating
        private const int DefaultCapacity = 32;

        #endregion

        #region Member variables

        private T[] m_buffer;
        private int m_head;
        private int m_tail;
        private int m_size;

        #endregion

        #region Properties

        public int Size => m_size;

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="RingBuffer{T}"/> erases the memory that contained read data.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this <see cref="RingBuffer{T}"/> erases the memory that contained read data; otherwise, <c>false</c>.
        /// </value>
        public bool ClearUnusedData { get; set; }

        #endregion

        #region Indexers

        /// <summary>
        /// Gets or sets an item in the <see cref="RingBuffer{T}" />.
        /// </summary>
        /// <param name="index">The index of the item (0 is the first item in the buffer)</param>
        /// <returns>The element at position <see cref="index" /></returns>
        public T this[int index]
        {
            get
            {
                if (index >= m_size)
                {
                    throw new ArgumentOutOfRangeException("index", "The specified index is out of range");
                }

                // Translate supplied index in an absolute index in the circular array
                index = (m_head + index)%m_buffer.Length;
                return m_buffer[index];
            }
            set
            {
                if (index >= m_size)
                {
                    throw new ArgumentOutOfRangeException("index", "The specified index is out of range");
                }

                // Translate supplied index in an absolute index in the circular array
                index = (m_head + index) % m_buffer.Length;
                m_buffer[index] = value;
            }
        }

        #endregion

        #region Constructors

        public RingBuffer(int capacity = DefaultCapacity)
        {
            m_buffer = new T[capacity];
            m_head = 0;
            m_tail = 0;
            m_size = 0;

            ClearUnusedData = !typeof(T).IsPrimitive;
        }

        #endregion

        public void Write(T[] data)
        {
            Write(data, 0, data.Length);
        }

        /// <summary>
        /// Writes a block of bytes to <see cref="RingBuffer{T}" />.
        /// </summary>
        public void Write(T[] data, int offset, int count)
        {
            EnsureCapacity(m_size + count);

            if (count == 0)
            {
                return;
            }

            // Compute capacity of the end of the array
            int freeSpaceAtEnd = m_buffer.Length - m_tail;

            if (count < freeSpaceAtEnd)
            {
                Array.Copy(data, offset, m_buffer, m_tail, count);
            }
            else
            {
                Array.Copy(data, offset, m_buffer, m_tail, freeSpaceAtEnd);
                Array.Copy(data, offset + freeSpaceAtEnd, m_buffer, 0, count - freeSpaceAtEnd);
            }

            m_tail = (m_tail + count) % m_buffer.Length;
            m_size += count;
        }

        public void Write(T data)
        {
            EnsureCapacity(m_size + 1);
            m_buffer[m_tail] = data;
            m_tail = (m_tail + 1) == m_buffer.Length ? 0 : m_tail + 1;
            ++m_size;
        }

        public T[] ReadAll()
        {
            return Read(m_size);
        }

        /// <summary>
        /// Reads a block of bytes from <see cref="RingBuffer{T}" />.
        /// </summary>
        public T[] Read(int length)
        {
            if (length > m_size)
            {
                throw new ArgumentException("Value must not be greater than RingBuffer.Size", "length");
            }

            T[] data = new T[length];
            Read(data, 0, length);

            return data;
        }

        /// <summary>
        /// Reads a block of bytes from <see cref="RingBuffer{T}" />.
        /// </summary>
        public void Read(T[] data, int offset, int count)
        {
            if (count > m_size)
            {
                throw new ArgumentException("Value must not be greater than RingBuffer.Size", "count");
            }

            if (count == 0)
            {
                return;
            }

            // Compute capacity of the end of the array
            int freeSpaceAtEnd = m_buffer.Length - m_head;

            if (count <= freeSpaceAtEnd)
            {
                Array.Copy(m_buffer, m_head, data, offset, count);
                if (ClearUnusedData)
                {
                    Array.Clear(m_buffer, m_head, count);
                }
            }
            else
            {
                int segment2 = count - freeSpaceAtEnd;

                Array.Copy(m_buffer, m_head, data, offset, freeSpaceAtEnd);
                Array.Copy(m_buffer, 0, data, offset + freeSpaceAtEnd, segment2);

                if (ClearUnusedData)
                {
                    Array.Clear(m_buffer, m_head, freeSpaceAtEnd);
                    Array.Clear(m_buffer, 0, segment2);
                }
            }

            m_head = (m_head + count) % m_buffer.Length;
            m_size -= count;
        }

        public T Read()
        {
            if (m_size == 0)
            {
                throw new InvalidOperationException("Cannot read from empty buffer.");
            }

            var data = m_buffer[m_head];
            if (ClearUnusedData)
            {
                m_buffer[m_head] = default(T);
            }
            m_head = (m_head + 1) == m_buffer.Length ? 0 : m_head + 1;
            --m_size;

            return data;
        }

        /// <summary>
        /// Ensures the capacity of <see cref="RingBuffer{T}" /> (can only increase).
        /// </summary>
        private void EnsureCapacity(int requiredSize)
        {
            if ((uint)requiredSize > MaxBufferLength)
            {
                throw new ArgumentException(string.Format("Value must not be greater than '{0}'", MaxBufferLength), "requiredSize");
            }

            if (m_buffer.Length < requiredSize)
            {
                int newSize = m_buffer.Length == 0 ? DefaultCapacity : m_buffer.Length * GrowFactor;
                if ((uint)newSize > MaxBufferLength)
                {
                    newSize = MaxBufferLength;
                }
                else if (newSize < requiredSize)
                {
                    newSize = requiredSize;
                }

                T[] buffer = new T[newSize];
                
                if (m_size > 0)
                {
                    // If the content is cut by the end of the array, do a copy in two steps.
                    if (m_head < m_tail)
                    {
                        Array.Copy(m_buffer, m_head, buffer, 0, m_size);
                    }
                    else
                    {
                        Array.Copy(m_buffer, m_head, buffer, 0, m_buffer.Length - m_head);
                        Array.Copy(m_buffer, 0, buffer, m_buffer.Length - m_head, m_tail);
                    }
                }

                m_buffer = buffer;
                m_head = 0;
                m_tail = (m_size == newSize) ? 0 : m_size;
            }
        }

        /// <summary>
        /// Creates and returns a copy of the internal buffer as a sequentially-ordered array.
        /// </summary>
        public T[] ToArray()
        {
            T[] data = new T[m_size];

            if (m_size > 0)
            {
                // If the content is cut by the end of the array, do a copy in two steps.
                if (m_head < m_tail)
                {
                    Array.Copy(m_buffer, m_head, data, 0, m_size);
                }
                else
                {
                    Array.Copy(m_buffer, m_head, data, 0, m_buffer.Length - m_head);
                    Array.Copy(m_buffer, 0, data, m_buffer.Length - m_head, m_tail);
                }
            }

            return data;
        }

        public void Clear()
        {
            if (m_size > 0)
            {
                if (ClearUnusedData)
                {
                    Array.Clear(m_buffer, 0, m_buffer.Length);
                }

                m_head = 0;
                m_tail = 0;
                m_size = 0;
            }
        }
    }
}
