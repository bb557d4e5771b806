/*
 * A heap of items ordered by a priority and a comparison: the head is the item whose priority
 * compares greatest. Each item knows its place (Index, 0 for the head), so it can be removed.
 */
using System;
using System.Collections.Generic;

namespace Lantedor.Threading
{
    public class PriorityQueue<T, TPriority>
    {
        private readonly List<PriorityItem> m_heap = new List<PriorityItem>();
        private readonly Comparison<TPriority> m_comparison;

        public PriorityQueue(Comparison<TPriority> comparison)
        {
            m_comparison = comparison;
        }

        public int Count
        {
            get { return m_heap.Count; }
        }

        public PriorityItem Enqueue(T item, TPriority priority)
        {
            var priorityItem = new PriorityItem(item, priority) { Index = m_heap.Count };
            m_heap.Add(priorityItem);
            SiftUp(priorityItem.Index);
            return priorityItem;
        }

        public PriorityItem PeekPriorityItem()
        {
            if (m_heap.Count == 0)
            {
                throw new InvalidOperationException("The queue is empty.");
            }

            return m_heap[0];
        }

        public T Dequeue()
        {
            var head = PeekPriorityItem();
            Remove(head);
            return head.Item;
        }

        public bool Remove(PriorityItem priorityItem)
        {
            var index = priorityItem.Index;
            if (index < 0 || index >= m_heap.Count || m_heap[index] != priorityItem)
            {
                return false;
            }

            var last = m_heap.Count - 1;
            Swap(index, last);
            m_heap.RemoveAt(last);
            priorityItem.Index = -1;
            if (index < m_heap.Count)
            {
                SiftDown(index);
                SiftUp(index);
            }

            return true;
        }

        private void SiftUp(int index)
        {
            while (index > 0)
            {
                var parent = (index - 1) / 2;
                if (m_comparison(m_heap[index].Priority, m_heap[parent].Priority) <= 0)
                {
                    break;
                }

                Swap(index, parent);
                index = parent;
            }
        }

        private void SiftDown(int index)
        {
            while (true)
            {
                var largest = index;
                var left = 2 * index + 1;
                var right = left + 1;
                if (left < m_heap.Count && m_comparison(m_heap[left].Priority, m_heap[largest].Priority) > 0)
                {
                    largest = left;
                }

                if (right < m_heap.Count && m_comparison(m_heap[right].Priority, m_heap[largest].Priority) > 0)
                {
                    largest = right;
                }

                if (largest == index)
                {
                    return;
                }

                Swap(index, largest);
                index = largest;
            }
        }

        private void Swap(int first, int second)
        {
            var item = m_heap[first];
            m_heap[first] = m_heap[second];
            m_heap[second] = item;
            m_heap[first].Index = first;
            m_heap[second].Index = second;
        }

        public sealed class PriorityItem
        {
            internal PriorityItem(T item, TPriority priority)
            {
                Item = item;
                Priority = priority;
            }

            public T Item { get; private set; }
            public TPriority Priority { get; private set; }
            public int Index { get; internal set; }
        }
    }
}
