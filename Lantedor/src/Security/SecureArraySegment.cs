using System;

namespace Lantedor.Security
{
    /// <summary>
    /// This struct is a segment of an array that will be cleared when disposed.
    /// </summary>
    public struct AutoClearArraySegment<T> : IDisposable
    {
        private readonly T[] m_array;
        private readonly int m_offset;
        private readonly int m_count;

        /// <summary>
        /// Gets the array reference.
        /// </summary>
        public T[] Array => m_array;

        /// <summary>
        /// Gets the number of elements..
        /// </summary>
        public int Count => m_count;

        /// <summary>
        /// Gets the starting position of the array.
        /// </summary>
        public int Offset => m_offset;

        /// <summary>
        /// Converts the array into an AutoCleanArraySegment.
        /// </summary>
        public static implicit operator AutoClearArraySegment<T>(T[] arr) { return new AutoClearArraySegment<T>(arr); }

        /// <summary>
        /// Converts an AutoCleanArraySegment into an array segment.
        /// </summary>
        public static implicit operator ArraySegment<T>(AutoClearArraySegment<T> arr) { return new ArraySegment<T>(arr.Array, arr.Offset, arr.Count); }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoClearArraySegment{T}"/> struct.
        /// </summary>
        /// <param name="count">The count.</param>
        public AutoClearArraySegment(int count) : this(new T[count])
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoClearArraySegment{T}"/> struct.
        /// </summary>
        /// <param name="array">The array.</param>
        public AutoClearArraySegment(T[] array) : this(array, 0, array.Length)
        {            
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoClearArraySegment{T}"/> struct.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        public AutoClearArraySegment(T[] array, int offset, int count)
        {
            m_array = array;
            m_offset = offset;
            m_count = count;
        }

        /// <summary>
        /// Clears the array.
        /// </summary>
        public void Clear()
        {
            System.Array.Clear(m_array, m_offset, m_count);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Clear();
        }
    }

    /// <summary>
    /// This struct is an array that will be cleared when disposed.
    /// </summary>
    public struct AutoClearArray<T> : IDisposable
    {
        private readonly T[] m_array;

        /// <summary>
        /// Gets the array reference.
        /// </summary>
        public T[] Array => m_array;

        /// <summary>
        /// Gets the total number of elements.
        /// </summary>
        public int Length => m_array.Length;

        /// <summary>
        /// Converts the array into an AutoCleanArray.
        /// </summary>
        public static implicit operator AutoClearArray<T>(T[] arr) { return new AutoClearArray<T>(arr); }

        /// <summary>
        /// Converts an AutoCleanArray into an array.
        /// </summary>
        public static implicit operator T[] (AutoClearArray<T> arr) { return arr.Array; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoClearArray{T}"/> struct.
        /// </summary>
        /// <param name="count">The count.</param>
        public AutoClearArray(int count) : this(new T[count])
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoClearArray{T}"/> struct.
        /// </summary>
        /// <param name="array">The array.</param>
        public AutoClearArray(T[] array)
        {
            m_array = array;
        }

        /// <summary>
        /// Clears the array.
        /// </summary>
        public void Clear()
        {
            System.Array.Clear(m_array, 0, Length);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Clear();
        }
    }
}
