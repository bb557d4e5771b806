using System.Collections.Generic;

namespace QualaZo.Common.Utilities.Collections
{
    /// <summary>
    /// A queue of at most 'capacity' items: adding to a full queue drops the oldest item.
    /// </summary>
    public class GenericCircularQueue<T>
    {
        private readonly LinkedList<T> m_items = new LinkedList<T>();
        private readonly int m_capacity;

        public GenericCircularQueue(int capacity)
        {
            m_capacity = capacity;
        }

        public bool Contains(T item)
        {
            return m_items.Contains(item);
        }

        public void AddLast(T item)
        {
            m_items.AddLast(item);
            while (m_items.Count > m_capacity)
            {
                m_items.RemoveFirst();
            }
        }
    }
}
