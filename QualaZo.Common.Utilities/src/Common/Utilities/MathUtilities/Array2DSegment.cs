using System;
using System.Collections;
using System.Collections.Generic;

namespace QualaZo.Common.Utilities.MathUtilities
{
    /// <summary>
    /// Contains a segment of a 2D array
    /// </summary>
    /// <typeparam name="T">The element type of the array</typeparam>
    internal struct Array2DSegment<T> : IEnumerable<T>
    {
		/// <summary>
		/// <c>Array</c> is the (2D) array containing the specified column-segment
		/// </summary>
        private readonly T[,] m_array;

		/// <summary>
		/// <c>Row</c> is the index of the row of the specified column-segment.
		/// </summary>
        private readonly int m_row;

		/// <summary>
		/// <c>ColumnOffset</c> is the offset of the first column of the specified column-segment.
		/// </summary>
        private readonly int m_columnOffset;

		/// <summary>
		/// <c>Count</c> is the number of elements in the specified column segment
		/// </summary>
        private readonly int m_count;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="array">The 2D array containing the specified column segment</param>
		/// <param name="row">The index of the row of the specified column segment.</param>
        public Array2DSegment(T[,] array, int row)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }
            if (row < 0 || row >= array.GetLength(0))
            {
                throw new ArgumentOutOfRangeException("row");
            }

            m_array = array;
            m_row = row;
            m_columnOffset = 0;
            m_count = array.GetLength(1);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="array">The array containing the specified column-segment</param>
		/// <param name="row">The index of the row of the specified column segment.</param>
		/// <param name="columnOffset">The offset of the first column of the specified column-segment.</param>
        /// <param name="count">The number of elements in the specified column-segment.</param>
        public Array2DSegment(T[,] array, int row, int columnOffset, int count)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }
            if (row < 0 || row >= array.GetLength(0))
            {
                throw new ArgumentOutOfRangeException("row");
            }
            if (columnOffset < 0)
            {
                throw new ArgumentOutOfRangeException("columnOffset");
            }
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }
            if (array.GetLength(1) - columnOffset < count)
            {
                throw new ArgumentException();
            }

            m_array = array;
            m_row = row;
            m_columnOffset = columnOffset;
            m_count = count;
        }

        /// <summary>
        /// Get or set element at acertain column
        /// </summary>
        /// <param name="index">The column of the element to get or set</param>
        /// <returns>The element at the specified segment</returns>
        public T this[int index]
        {
            get { return m_array[m_row, m_columnOffset + index]; }
            set { m_array[m_row, m_columnOffset + index] = value; }
        }

        /// <summary>
        /// Get the array containing the specified column-segment
        /// </summary>
        public T[,] Array
        {
            get { return m_array; }
        }

        /// <summary>
        /// Get the index of the row of the specified column-segment.
        /// </summary>
        public int Row
        {
            get { return m_row; }
        }

		/// <summary>
		/// Gets the offset of the first column of the specified column-segment.
		/// </summary>
		public int ColumnOffset
        {
            get { return m_columnOffset; }
        }

		/// <summary>
		/// Gets the number of elements in the specified column segment
		/// </summary>
		public int Count
        {
            get { return m_count; }
        }

        /// <summary>
        /// Gets an enumerator for the specified column-segment
        /// </summary>
        /// <returns>An enumerator for the specified column segment.</returns>
        public IEnumerator<T> GetEnumerator()
        {
            for (int column = m_columnOffset; column < m_columnOffset + m_count; ++column)
            {
                yield return m_array[m_row, column];
            }
        }
        
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
