/*
 * List whose operations never change an existing instance. Add and Remove copy the backing array
 * into a new list, and the public constructor snapshots any sequence with ToArray.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Lantedor.Collections
{
    public class ImmutableList<T> : IEnumerable<T>
    {
        /// <summary>
        /// One empty instance can be shared because no member writes to an existing backing array.
        /// </summary>
        public static readonly ImmutableList<T> Empty = new ImmutableList<T>(new T[0]);

        private readonly T[] m_items;

        public T this[int index] => m_items[index];

        public int Count => m_items.Length;

        public ImmutableList(IEnumerable<T> items)
            : this(items.ToArray())
        {
        }

        /// <summary>
        /// Takes the array as its backing store without copying it. Only code inside the class that
        /// has just built a fresh array calls this constructor.
        /// </summary>
        private ImmutableList(T[] data)
        {
            m_items = data;
        }

        public ImmutableList<T> Add(T value)
        {
            var newList = new T[m_items.Length + 1];
            Array.Copy(m_items, newList, m_items.Length);
            newList[m_items.Length] = value;
            return new ImmutableList<T>(newList);
        }

        /// <summary>
        /// Only the first match is removed, so removing 2 from [1, 2, 2] gives [1, 2]. If nothing
        /// matches, the same instance is returned.
        /// </summary>
        public ImmutableList<T> Remove(T value)
        {
            var idx = IndexOf(value);
            if (idx < 0)
            {
                return this;
            }

            var newList = new T[m_items.Length-1];
            Array.Copy(m_items, 0, newList, 0, idx);
            Array.Copy(m_items, idx + 1, newList, idx, m_items.Length - idx - 1);
            return new ImmutableList<T>(newList);
        }

        public int IndexOf(T value)
        {
            for (int i = 0; i < m_items.Length; i++)
            {
                if (EqualityComparer<T>.Default.Equals(m_items[i], value))
                {
                    return i;
                }
            }

            return -1;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)m_items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_items.GetEnumerator();
        }
    }
}
