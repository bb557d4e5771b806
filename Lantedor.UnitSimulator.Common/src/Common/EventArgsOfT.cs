/*
 * Event arguments carrying one value.
 */
using System;

namespace Lantedor.UnitSimulator.Common
{
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }
}
