using System;

namespace Lantedor.WebUpdater.DataContracts.Events
{
    /// <summary>
    /// Information about the event send by the axis.
    /// </summary>
    public class EventInfo
    {
        /// <summary>
        /// Initializes a new instance of the EventInfo class.
        /// </summary>
        public EventInfo()
        {
            Timestamp = DateTime.UtcNow;
        }

        /// <summary>
        /// Event Id
        /// </summary>
        public Guid EventId { get; set; }

        /// <summary>
        /// The Id of the parent event, if applicable.
        /// </summary>
        public Guid? ParentEventId { get; set; }

        /// <summary>
        /// String containing the event description.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// The creation date.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// String containing the error description.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// The result of an operation
        /// </summary>
        public OperationResult Result { get; set; }

        /// <summary>
        /// Current count of operation
        /// </summary>
        public uint CurrentCount { get; set; }

        /// <summary>
        /// Maximum count
        /// </summary>
        public uint MaxCount { get; set; }

        /// <summary>
        /// If true, the event is the last event sent by an operation
        /// </summary>
        public bool IsCompleted { get; set; }

        /// <summary>
        /// Estimation of the time remaining before the end of the operation
        /// </summary>
        public TimeSpan RemainingTime { get; set; }

        /// <inheritDoc/>
        public override string ToString()
        {
            return string.Format("{0} {1} {2}/{3} {4} {5} [{6}] {7}", Timestamp, EventId, CurrentCount, MaxCount, RemainingTime, Text, Result, IsCompleted ? "UPDATE COMPLETED" : "update not completed");
        }
    }
}
