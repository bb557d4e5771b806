/*
 * Holds the comparer and swapper that concrete sorters use, leaving Sort itself abstract. Neither
 * can become null: the constructor and both setters reject null, and the default constructor fills
 * both with ComparableComparer<T> and DefaultSwap<T>.
 */
using System;
using System.Collections.Generic;

namespace Lantedor.Collections.Sorting.Generic
{
    [System.Serializable]
    public abstract class SwapSorter<T> : ISorter<T>
    {
        private IComparer<T> comparer;
        private ISwap<T> swapper;

        public abstract void Sort(IList<T> list);

        /// <summary>
        /// Default constructor.
        /// </summary>
        public SwapSorter()
        {
            comparer = new ComparableComparer<T>();
            swapper = new DefaultSwap<T>();
        }

        /// <summary>
        /// Initialize.
        /// </summary>
        /// <param name="comparer">Comparer to use for sorting</param>
        /// <param name="swapper">Swap to use for sorting</param>
        public SwapSorter(IComparer<T> comparer, ISwap<T> swapper)
        {
            if(comparer == null)
                throw new ArgumentNullException("comparer");

            if(swapper == null)
                throw new ArgumentNullException("swapper");

            this.comparer = comparer;
            this.swapper = swapper;
        }

        /// <summary>
        /// Comparer.
        /// </summary>
        public IComparer<T> Comparer
        {
            get { return comparer; }
            // Setters let the comparer or swapper be replaced between sorts. The null check keeps
            // both usable by QuickSorter, which calls Comparer.Compare and Swapper.Swap directly.
            set
            {
                if(value == null)
                    throw new ArgumentNullException("comparer");

                comparer = value;
            }
        }

        /// <summary>
        /// Swapper.
        /// </summary>
        public ISwap<T> Swapper
        {
            get { return swapper; }
            set
            {
                if(value == null)
                    throw new ArgumentNullException("swapper");

                swapper = value;
            }
        }
    }
}
