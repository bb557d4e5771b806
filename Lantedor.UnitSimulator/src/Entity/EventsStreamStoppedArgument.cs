/*
 * Event arguments naming, by id, an event stream that stopped; only this assembly can create them.
 */
using System;

namespace Lantedor.UnitSimulator.Entity
{
    public class EventsStreamStoppedArgument : EventArgs
    {
        public int EventStreamId { get; private set; }
        internal EventsStreamStoppedArgument(int eventStreamId)
        {
            EventStreamId = eventStreamId;
        }
    }
}
