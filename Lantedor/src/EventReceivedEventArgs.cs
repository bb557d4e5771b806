/*
 * Event data for a batch of received events; the single-event constructor wraps its one item in a
 * new one-element list.
 */
using System;
using System.Collections.Generic;

namespace Lantedor
{
    public class EventReceivedEventArgs<T> : EventArgs
    {
        // Fields
        public IList<T> Events { get; private set; }

        // Constructors
        public EventReceivedEventArgs(IList<T> events)
        {
            Events = events;
        }

        public EventReceivedEventArgs(T @event)
        {
            Events = new List<T> { @event };
        }
    }
}
