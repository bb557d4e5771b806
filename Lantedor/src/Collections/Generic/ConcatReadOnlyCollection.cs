/*
 * Presents two counted sequences as one read-only collection, first every item of the first and
 * then every item of the second, without copying either. Both inputs are kept by reference, so
 * Count, enumeration, Contains and CopyTo follow their current contents. Count is recomputed from
 * both parts on each read. Every mutating member throws NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Lantedor.Collections.Generic
{
    /// <summary>Read-only concatenation of two collections.</summary>
    public class ConcatReadOnlyCollection<T> : ICollection<T>, ICollection, IReadOnlyCollection<T>
    {
        private readonly IEnumerable<T> m_col1;
        private readonly IEnumerable<T> m_col2;

        /// <summary>Count of items in the collection.</summary>
        public int Count
        {
            get { return m_col1.TryGetCount() + m_col2.TryGetCount(); }
        }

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
        public ConcatReadOnlyCollection(IEnumerable<T> col1, IEnumerable<T> col2)
        {
            // A TryGetCount result of -1 means no count is available. Such inputs are rejected
            // because Count, CopyTo and ToArray all depend on it.
            if (col1.TryGetCount() == -1)
				throw new ArgumentException($"The enumerable must support a {nameof(Count)}");

			if (col2.TryGetCount() == -1)
				throw new ArgumentException($"The enumerable must support a {nameof(Count)}");

            m_col1 = col1;
            m_col2 = col2;
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        /// <summary>Enumerator.</summary>
        public IEnumerator<T> GetEnumerator()
        {
            foreach (var item in m_col1)
                yield return item;

            foreach (var item in m_col2)
				yield return item;
        }

        /// <summary>See if contains value.</summary>
        public bool Contains(T item)
        {
            // Short-circuits: the second collection is searched only when the first does not
            // contain the item.
            return m_col1.Contains(item) || m_col2.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            m_col1.CopyTo(array, arrayIndex);
            // The second collection starts right after the first one's items. With three items in
            // the first and arrayIndex 2, it is written from index 5.
            m_col2.CopyTo(array, arrayIndex + m_col1.TryGetCount());
        }

        public void CopyTo(Array array, int arrayIndex)
        {
            ((IEnumerable)m_col1).CopyTo<T>(array, arrayIndex);
            ((IEnumerable)m_col2).CopyTo<T>(array, arrayIndex + m_col1.TryGetCount());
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
            // The array is sized from Count at this moment and then filled by CopyTo, first part
            // then second.
            var array = new T[Count];
			CopyTo(array, 0);
            return array;
        }

        /// <summary>Returns whether or not the collection contains elements.</summary>
        public bool Any()
        {
            // Answers from the counts without enumerating. As an instance method, it is chosen
            // over the LINQ Any extension for this type.
            return Count > 0;
        }
    }
}
