/*
 * Exposes a contiguous window of a counted sequence, Count items starting at an offset, as a
 * read-only collection without copying it. The window is checked and Count fixed in the
 * constructor, while items are read from the source on each enumeration. Enumeration indexes into
 * list sources and uses Skip and Take otherwise. Contains, CopyTo and ToArray all go through it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Lantedor.Collections.Generic
{
    /// <summary>Collection with an offset and count.</summary>
    public class TrimmedReadOnlyCollection<T> : ICollection<T>, ICollection, IReadOnlyCollection<T>
    {
        private readonly IEnumerable<T> m_col1;
        private readonly int            m_offset;

        /// <summary>Count of items in the collection.</summary>
        public int Count { get; }

        public object SyncRoot
        {
            get { return this; }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        /// <summary>Constructor.</summary>
        public TrimmedReadOnlyCollection(IEnumerable<T> col1, int offset, int count)
        {
            var fullCount = col1.TryGetCount();
            if(fullCount == -1)
    			throw new ArgumentException($"The enumerable must support a {nameof(Count)}");

            if (offset < 0)
                throw new ArgumentOutOfRangeException(nameof(offset));

            // Example with ten source items: offset 3 allows count 0 to 7. An offset past the end,
            // such as 12, makes fullCount - offset negative, so every count is rejected here.
            if(count < 0 || count > (fullCount - offset))
                throw new ArgumentOutOfRangeException(nameof(count));

            m_col1 = col1;
            Count = count;
            m_offset = offset;
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        /// <summary>Enumerator.</summary>
        public IEnumerator<T> GetEnumerator()
        {
            // IList<T> is tested first, so a List<T>, which is also an IReadOnlyList<T>, takes
            // this branch. The window is read by index from offset to offset + Count - 1.
            if(m_col1 is IList<T> withIndex)
                return EnumerateList(withIndex);
            if (m_col1 is IReadOnlyList<T> withReadOnlyIndex)
                return EnumerateList(withReadOnlyIndex);

            if(m_col1 is IList withNonGenericIndex)
                return EnumerateList(withNonGenericIndex);


            IEnumerable<T> e = m_col1;
            if(m_offset > 0)
                e = e.Skip(m_offset);

            var fullCount = m_col1.TryGetCount();
            // Take is needed only when the window is shorter than the source. Given the
            // constructor check, equality holds only with offset 0; for example, offset 0 and
            // count 10 of 10 enumerates the source as is.
            if(Count != fullCount)
                e = e.Take(Count);

            return e.GetEnumerator();
        }

        /// <summary>
        /// Each object from the non-generic list is cast to T, which throws if the stored item is
        /// not a T.
        /// </summary>
        private IEnumerator<T> EnumerateList(IList list)
        {
            for (int i = 0; i < Count; ++i)
                yield return (T)list[i + m_offset];
        }

        private IEnumerator<T> EnumerateList(IReadOnlyList<T> list)
        {
            for (int i = 0; i < Count; ++i)
                yield return list[i + m_offset];
        }

        private IEnumerator<T> EnumerateList(IList<T> list)
        {
            for (int i = 0; i < Count; ++i)
                yield return list[i + m_offset];
        }

        /// <summary>See if contains value.</summary>
        public bool Contains(T item)
        {
            foreach(var test in this)
                if(EqualityComparer<T>.Default.Equals(test, item))
                    return true;

            return false;
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            foreach(var item in this)
                array[arrayIndex++] = item;
        }

        public void CopyTo(Array array, int arrayIndex)
        {
            foreach(var item in this)
                array.SetValue(item, arrayIndex++);
        }

        public void Add(T item)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public bool Remove(T item)
        {
            throw new NotSupportedException();
        }

        /// <summary>Convert to Array.</summary>
        public T[] ToArray()
        {
            var array = new T[Count];
			CopyTo(array, 0);
            return array;
        }
    }
}
