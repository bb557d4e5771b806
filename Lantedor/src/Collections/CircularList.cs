using System;
using System.Collections;
using System.Collections.Generic;

namespace Lantedor.Collections
{
    /// <summary>
    /// Represents an indexable circular list of objects.
    /// </summary>
    public class CircularList<T> : IEnumerable<T>
    {
        #region Constants

        private const int GrowFactor = 2; // Double size each time we reallocate
        private const int DefaultCapacity = 32;

        #endregion

        #region Member variables

        private T[] m_items;
        private int m_head;
        private int m_tail;
        private int m_size;
        private int m_version;

        #endregion

        #region Other properties

        /// <summary>
        /// Gets the number of elements contained in list
        /// </summary>
        public int Count
        {
            get { return m_size; }
        }

        #endregion Properties

        #region Indexers

        public T this[int index]
        {
            get
            {
                if (index >= m_size)
                {
                    throw new ArgumentOutOfRangeException("index", "The specified index is out of range");
                }

                // Translate supplied index in an absolute index in the circular array
                index = (m_head + index) % m_items.Length;
                return m_items[index];
            }
            set
            {
                if (index >= m_size)
                {
                    throw new ArgumentOutOfRangeException("index", "The specified index is out of range");
                }

                // Translate supplied index in an absolute index in the circular array
                index = (m_head + index) % m_items.Length;
                m_items[index] = value;
            }
        }

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="CircularList{T}"/> class that is empty and has the default initial capacity.
        /// </summary>
        public CircularList() : this(DefaultCapacity)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CircularList{T}"/> class that is empty and has the specified initial capacity
        /// </summary>
        /// <param name="capacity"></param>
        public CircularList(int capacity)
        {
            m_items = new T[capacity];
            m_head = 0;
            m_tail = 0;
            m_size = 0;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds an element at the beginning of the list.
        /// </summary>
        /// <param name="item"></param>
        public void AddFirst(T item)
        {
            EnsureCapacity();

            m_head = DecrementIndex(m_head);

            m_items[m_head] = item;

            m_size++;

            ++m_version;
        }

        /// <summary>
        /// Adds an element at the end of the list.
        /// </summary>
        public void AddLast(T item)
        {
            EnsureCapacity();
            
            m_items[m_tail] = item;
            
            m_tail = IncrementIndex(m_tail);
            
            m_size++;

            ++m_version;
        }

        /// <summary>
        /// Removes the first element from the list.
        /// </summary>
        public T TakeFirst()
        {
            if (m_size == 0)
            {
                throw new InvalidOperationException("The list is empty.");
            }

            T item = m_items[m_head];
            m_items[m_head] = default(T);

            m_head = IncrementIndex(m_head);
            m_size--;

            ++m_version;

            return item;
        }

        /// <summary>
        /// Removes the last element from the list.
        /// </summary>
        public T TakeLast()
        {
            if (m_size == 0)
            {
                throw new InvalidOperationException("The list is empty.");
            }

            m_tail = DecrementIndex(m_tail);
            T item = m_items[m_tail];
            m_items[m_tail] = default(T);

            m_size--;

            ++m_version;

            return item;
        }

        /// <summary>
        /// Removes the first element from the list and tells if it was there.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool TryTakeFirst(out T item)
        {
            if (m_size == 0)
            {
                item = default(T);
                return false;
            }

            item = TakeFirst();
            return true;
        }

        /// <summary>
        /// Removes the last element from the list and tells if it was there.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool TryTakeLast(out T item)
        {
            if (m_size == 0)
            {
                item = default(T);
                return false;
            }

            item = TakeLast();
            return true;
        }

        /// <summary>
        /// Returns the first element from the list without removing it and tells if it was there.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool TryPeekFirst(out T item)
        {
            if (m_size == 0)
            {
                item = default(T);
                return false;
            }

            item = PeekFirst();
            return true;
        }

        /// <summary>
        /// Returns the first element from the list without removing it.
        /// </summary>
        public T PeekFirst()
        {
            if (m_size == 0)
            {
                throw new InvalidOperationException("The list is empty.");
            }
            return m_items[m_head];
        }

        /// <summary>
        /// Returns the last element from the list without removing it and tells if it was there.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool TryPeekLast(out T item)
        {
            if (m_size == 0)
            {
                item = default(T);
                return false;
            }

            item = PeekLast();
            return true;
        }

        /// <summary>
        /// Returns the last element from the list without removing it.
        /// </summary>
        public T PeekLast()
        {
            if (m_size == 0)
            {
                throw new InvalidOperationException("The list is empty.");
            }
            return m_items[DecrementIndex(m_tail)];
        }

        /// <summary>
        /// Removes all elements from the list.
        /// </summary>
        public void Clear()
        {
            m_head = 0;
            m_tail = 0;
            m_size = 0;

            for (int i = 0; i < m_items.Length; i++)
            {
                m_items[i] = default(T);
            }

            ++m_version;
        }

        private int IncrementIndex(int index)
        {
            index++;
            if (index == m_items.Length)
            {
                return 0;
            }

            return index;
        }

        private int DecrementIndex(int index)
        {
            if (index == 0)
            {
                return m_items.Length - 1;
            }

            return index - 1;
        }

        private void EnsureCapacity()
        {
            if (m_size == m_items.Length)
            {
                SetCapacity(m_size == 0 ? DefaultCapacity : m_size * GrowFactor);
            }
        }

        private void SetCapacity(int capacity)
        {
            T[] items = new T[capacity];

            if (m_size > 0)
            {
                // If the content is cut by the end of the array, do a copy in two steps.
                if (m_head < m_tail)
                {
                    Array.Copy(m_items, m_head, items, 0, m_size);
                }
                else
                {
                    Array.Copy(m_items, m_head, items, 0, m_items.Length - m_head);
                    Array.Copy(m_items, 0, items, m_items.Length - m_head, m_tail);
                }
            }
            
            m_items = items;
            m_head = 0;
            m_tail = (m_size == capacity) ? 0 : m_size;

            ++m_version;
        }

        /// <summary>
        /// Returns a list enumerator using the valid items that were in the list at the time of the creation of the iterator.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            int version = m_version;

            for (int i = 0; i < m_size; i++)
            {
                if (version != m_version)
                {
                    throw new InvalidOperationException("The list was modified while enumerating.");
                }
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
