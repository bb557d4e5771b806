/*
 * Hashtable subclass that raises CountChanged after operations that may alter the number of
 * entries.
 */
using System;

namespace Lantedor.Collections
{
    public class Hashtable : System.Collections.Hashtable
    {
        public event EventHandler CountChanged;

        public Hashtable(int capacity) : base(capacity)
        {
        }

        public override object this[object key]
        {
            get { return base[key]; }
            set
            {
                // Assigning to an existing key only replaces its value, so the event fires only
                // when a new key was added.
                int count = Count;
                base[key] = value;
                if (Count != count) OnCountChanged();
            }
        }

        public override void Add(object key, object value)
        {
            // base.Add throws on a duplicate key before the event is raised.
            base.Add(key, value);
            OnCountChanged();
        }

        public override void Clear()
        {
            // Clear raises the event even if the table was already empty.
            base.Clear();
            OnCountChanged();
        }

        public override void Remove(object key)
        {
            int count = Count;
            base.Remove(key);
            if (Count != count) OnCountChanged();
        }

        protected void OnCountChanged()
        {
            if (CountChanged != null)
            {
                CountChanged(this, EventArgs.Empty);
            }
        }
    }
}
