/*
 * The contracts of the swap-based sorters: a sorter sorts a list in place, exchanging items
 * through a swapper; by default items are swapped in the list and compared as IComparable.
 */
using System;
using System.Collections.Generic;

namespace Lantedor.Collections.Sorting.Generic
{
    public interface ISorter<T>
    {
        void Sort(IList<T> list);
    }

    public interface ISwap<T>
    {
        void Swap(IList<T> list, int left, int right);
    }

    [Serializable]
    public class DefaultSwap<T> : ISwap<T>
    {
        public void Swap(IList<T> list, int left, int right)
        {
            var item = list[left];
            list[left] = list[right];
            list[right] = item;
        }
    }

    [Serializable]
    public class ComparableComparer<T> : IComparer<T>
    {
        public int Compare(T x, T y)
        {
            return ((IComparable)x).CompareTo(y);
        }
    }
}
