/*
 * A List<T> that raises CountChanged after adds, inserts and removals. These members hide
 * List<T>'s non-virtual ones, so the event fires only when the list is called through a
 * ClientList<T> reference, not through List<T> or IList<T>. An operation that throws raises no
 * event, because the event comes after the base call.
 */
namespace QualaZo.Utilities.Collections
{
    using System;
    using System.Collections.Generic;

    public class ClientList<T> : List<T>	
    {
        public event ClientCountChangedDelegate CountChanged;

        public void Add(T pItem)
        {
            base.Add(pItem);
            if (CountChanged != null)
                CountChanged();
        }

        public void AddRange(IEnumerable<T> pCollection)
        {
            base.AddRange(pCollection);
            if (CountChanged != null)
                CountChanged();
        }

        public void Insert(int pIndex, T pItem)
        {
            base.Insert(pIndex, pItem);
            if (CountChanged != null)
                CountChanged();
        }

        public void InsertRange(int pIndex, IEnumerable<T> pCollection)
        {
            base.InsertRange(pIndex, pCollection);
            if (CountChanged != null)
                CountChanged();
        }

        /// <summary>
        /// Matches by reference, not Equals, removes only the first match, and raises the event
        /// through RemoveAt only when something was removed.
        /// </summary>
        public void Remove(T pItem)
        {
            for (var index = 0; index < Count; index++)
            {

                if (ReferenceEquals(this[index], pItem))
                {
                    RemoveAt(index);
                    break;
                }
            }
        }

        public bool Contains(T pItem)
        {
            for (var index = 0; index < Count; index++)
            {
                if (ReferenceEquals(this[index], pItem))
                    return true;
            }
            return false;
        }

        public void RemoveAt(int pIndex)
        {
            base.RemoveAt(pIndex);
            if (CountChanged != null)
                CountChanged();
        }

        public void RemoveRange(int pIndex, int pCount)
        {
            base.RemoveRange(pIndex, pCount);
            if (CountChanged != null)
                CountChanged();
        }


        /// <summary>
        /// Raises the event even when the predicate matched nothing.
        /// </summary>
        public new void RemoveAll(Predicate<T> pMatch)
        {
            base.RemoveAll(pMatch);
            if (CountChanged != null)
                CountChanged();
        }

        /// <summary>
        /// Raises the event even when the list was already empty.
        /// </summary>
        public new void Clear()
        {
            base.Clear();
            if (CountChanged != null)
                CountChanged();
        }
    }
}
