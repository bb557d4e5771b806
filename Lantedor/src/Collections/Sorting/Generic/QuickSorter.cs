/*
 * Sorts a list in place by recursive quicksort, partitioning each range around its first element
 * and doing every exchange through the inherited Swapper.
 */
using System.Collections.Generic;

namespace Lantedor.Collections.Sorting.Generic
{
    [System.Serializable]
    public class QuickSorter<T> : SwapSorter<T>
    {
        public QuickSorter()
        {
        }

        public QuickSorter(IComparer<T> comparer, ISwap<T> swapper)
            : base(comparer, swapper)
        {
        }

        public override void Sort(IList<T> array)
        {
            // An empty list gives upper -1, so the range test fails and nothing happens.
            Sort(array, 0, array.Count - 1);
        }

        public void Sort(IList<T> array, int lower, int upper)
        {
            if(lower < upper)
            {
                var pivot = Pivot(array, lower, upper);
                Sort(array, lower, pivot - 1);
                Sort(array, pivot + 1, upper);
            }
        }

        internal int Pivot(IList<T> array, int lower, int upper)
        {
            // Example [3,1,4,2]: the pivot is 3, left stops at 4 and right at 2, and they swap to
            // give [3,1,2,4]. The pointers then cross, the pivot swaps with index 2 to give
            // [2,1,3,4], and 2 is returned.
            var left = lower + 1;
            var pivot = array[lower];
            var right = upper;

            while(left <= right)
            {
                while(left <= right && Comparer.Compare(array[left], pivot) <= 0)
                    ++left;

                while(left <= right && Comparer.Compare(array[right], pivot) > 0)
                    --right;

                if(left < right)
                {
                    Swapper.Swap(array, left, right);
                    ++left;
                    --right;
                }
            }

            Swapper.Swap(array, lower, right);
            return right;
        }
    }
}
