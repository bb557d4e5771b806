/*
 * Singly linked FIFO queue: Enqueue appends after the tail and Dequeue detaches the head. m_count
 * tracks the length, so Count does not walk the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Lantedor.Collections
{
    /// <summary>
    /// A queue implementation that has no maximum size limit and has all of its basic operations available in O(1) time.
    /// </summary>
    public class LinkedQueue<T> : IReadOnlyCollection<T>
    {
        private class Node
        {
            public T Value { get; set; }

            public Node Next { get; internal set; }

            public Node(T value)
            {
                Value = value;
            }
        }

        private Node m_head;
        private Node m_tail;
        private int m_count;

        /// <summary>
        /// Head and tail are null together. Both are set on the first Enqueue, and both are cleared
        /// when the last node is dequeued.
        /// </summary>
        public bool IsEmpty => m_head == null;

        public void Enqueue(T value)
        {
            var node = new Node(value);

            if (m_tail == null)
            {
                m_tail = node;
                m_head = node;
            }
            else
            {
                m_tail.Next = node;
                m_tail = node;
            }

            m_count++;
        }

        public T Dequeue()
        {
            if (m_head == null)
            {
                throw new InvalidOperationException("Queue is empty.");
            }

            var value = m_head.Value;
            // When only one node is left, the tail must be cleared too, or the next Enqueue would
            // link onto the removed node.
            if (m_head == m_tail)
            {
                m_head = null;
                m_tail = null;
            }
            else
            {
                m_head = m_head.Next;
            }
            m_count--;

            return value;
        }

        public void Clear()
        {
            m_head = null;
            m_tail = null;
            m_count = 0;
        }

        /// <summary>
        /// Walks the live node chain with no version check, so changes made while enumerating are
        /// seen rather than rejected.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            for (var node = m_head; node != null; node = node.Next)
            {
                yield return node.Value;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Copies from index until the array ends or the queue runs out, whichever comes first.
        /// Items that do not fit are dropped without an error.
        /// </summary>
        public void CopyTo(Array array, int index)
        {
            using (var enumerator = GetEnumerator())
            {
                for (int i = index; i < array.Length; i++)
                {
                    if (!enumerator.MoveNext())
                    {
                        return;
                    }
                    array.SetValue(enumerator.Current, i);
                }
            }
        }

        public int Count => m_count;
    }
}
