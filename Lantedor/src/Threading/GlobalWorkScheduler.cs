using System;

namespace Lantedor.Threading
{
    /// <summary>
    /// GlobalWorkScheduler provides access to a globaly available work queue. This allow any logical sub-system
    /// to be able to queue delayed work in one system queue.
    /// </summary>
    public static class GlobalWorkScheduler
    {
        private static readonly WorkScheduler s_instance = new WorkScheduler();

        /// <summary>
        /// Queues a work item to the global work queue.
        /// </summary>
        /// <param name="workItem">The work to process.</param>
        /// <param name="millisecondsDelay">The time relative to now to process the work item in milliseconds.</param>
        /// <returns></returns>
        public static ScheduledWorkHandle QueueWorkItem(Action workItem, int millisecondsDelay)
        {
            return s_instance.QueueWorkItem(workItem, millisecondsDelay);
        }

        /// <summary>
        /// Queues a work item to the global work queue.
        /// </summary>
        /// <param name="workItem">The work to process.</param>
        /// <param name="millisecondsDelay">The time relative to now to process the work item in milliseconds.</param>
        /// <returns></returns>
        public static ScheduledWorkHandle QueueWorkItem(Action workItem, TimeSpan millisecondsDelay)
        {
            return s_instance.QueueWorkItem(workItem, millisecondsDelay);
        }

        /// <summary>
        /// Queues a work item to the global work queue.
        /// </summary>
        /// <typeparam name="T">Type of the argument associated with the work item.</typeparam>
        /// <param name="workItem">The work to process.</param>
        /// <param name="state">The argument associated with the work item.</param>
        /// <param name="millisecondsDelay">The time relative to now to process the work item in milliseconds.</param>
        /// <returns></returns>
        public static ScheduledWorkHandle QueueWorkItem<T>(Action<T> workItem, T state, int millisecondsDelay)
        {
            return s_instance.QueueWorkItem(workItem, state, millisecondsDelay);
        }

        /// <summary>
        /// Queues a work item to the global work queue.
        /// </summary>
        /// <typeparam name="T">Type of the argument associated with the work item.</typeparam>
        /// <param name="workItem">The work to process.</param>
        /// <param name="state">The argument associated with the work item.</param>
        /// <param name="delay">The time relative to now to process the work item in milliseconds.</param>
        /// <returns></returns>
        public static ScheduledWorkHandle QueueWorkItem<T>(Action<T> workItem, T state, TimeSpan delay)
        {
            return QueueWorkItem(workItem, state, (int)delay.TotalMilliseconds);
        }
    }
}
