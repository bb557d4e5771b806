/*
 * Runs delayed jobs on thread-pool threads, with one timer always set for the earliest pending
 * job. The QueueWorkItem overloads wrap each delegate in an invocation object and add it to a
 * priority queue keyed by UTC due time. CancelWorkItem takes an item out through its handle.
 * OnTimer_Callback takes off every job that is due within a 100 ms threshold, re-arms the timer
 * for the next one, and runs the jobs while logging their exceptions. All queue access and
 * m_nextWorkItemTime are guarded by locking m_workItems.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lantedor.Collections;
using Lantedor.Diagnostics.Logging;

namespace Lantedor.Threading
{
    public class WorkScheduler : IDisposable
    {
        /// <summary>
        /// Shared by all instances to log exceptions thrown by jobs and by the scheduler itself.
        /// </summary>
        static readonly ILogger s_logger = GlobalLogManager.GetClassLogger(typeof(WorkScheduler));

        const int MinimumTimerDueTime = 100;
        /// <summary>
        /// 100 ms in TimeSpan ticks, at 10,000 ticks per millisecond; jobs due within this window
        /// of the callback are run at once rather than waited for.
        /// </summary>
        const long MinimumTimerDueTimeInTick = 1000000;
        
        readonly Timer m_timer;
        readonly PriorityQueue<IDelegateInvocation, DateTime> m_workItems;
        /// <summary>
        /// Due time the timer is currently armed for; DateTime.MaxValue means no job is pending, so
        /// the next queued job always re-arms the timer.
        /// </summary>
        DateTime m_nextWorkItemTime;
        
        /// <summary>
        /// Gets a value indicating whether the <see cref="Lantedor.Threading.WorkScheduler"/> has been disposed.
        /// </summary>
        public bool Disposed { get; private set; }
        
        /// <summary>
        /// Read without taking the lock, so the value can be stale while other threads queue or run
        /// jobs.
        /// </summary>
        public int Count => m_workItems.Count;

        public WorkScheduler()
        {
            // This constructor leaves the timer unarmed until the first Change call.
            m_timer = new Timer(OnTimer_Callback);
            // The comparer reverses DateTime order; the rest of the class treats the head returned
            // by PeekPriorityItem and Dequeue as the earliest due job.
            m_workItems = new PriorityQueue<IDelegateInvocation, DateTime>((left, right) => right.CompareTo(left));
            m_nextWorkItemTime = DateTime.MaxValue;
        }

        public ScheduledWorkHandle QueueWorkItem(Action workItem, TimeSpan delay)
        {
            // The cast truncates fractional milliseconds, so a 1.9 ms delay becomes 1, and a delay
            // under 1 ms becomes 0 and runs at once.
            return QueueWorkItem(new DelegateInvocation(workItem), (int) delay.TotalMilliseconds);
        }

        public ScheduledWorkHandle QueueWorkItem(Action workItem, int millisecondsDelay)
        {
            return QueueWorkItem(new DelegateInvocation(workItem), millisecondsDelay);
        }

        /// <summary>
        /// Queues the work item.
        /// </summary>
        /// <param name="workItem">Work item.</param>
        /// <param name="arg">Argument.</param>
        /// <param name="delay">Delay.</param>
        /// <typeparam name="T">The 1st type parameter.</typeparam>
        public ScheduledWorkHandle QueueWorkItem<T>(Action<T> workItem, T arg, TimeSpan delay)
        {
            return QueueWorkItem(workItem, arg, (int) delay.TotalMilliseconds);
        }

        /// <summary>
        /// Queues the work item.
        /// </summary>
        /// <param name="workItem">Work item.</param>
        /// <param name="millisecondsDelay">Milliseconds delay.</param>
        /// <param name="arg">Argument.</param>
        /// <typeparam name="T">The 1st type parameter.</typeparam>
        public ScheduledWorkHandle QueueWorkItem<T>(Action<T> workItem, T arg, int millisecondsDelay)
        {
            return QueueWorkItem(new DelegateInvocation<T>(workItem, arg), millisecondsDelay);
        }

        ScheduledWorkHandle QueueWorkItem(IDelegateInvocation invocation, int millisecondsDelay)
        {
            // Once disposed, jobs are dropped silently and a NullHandle comes back.
            if (Disposed)
            {
                return ScheduledWorkHandle.NullHandle;
            }

            lock (m_workItems)
            {
                // Queue the work item immediately?
                if (millisecondsDelay <= 0)
                {
                    // A zero or negative delay skips the queue entirely, and the returned
                    // NullHandle is not tied to this scheduler.
                    ActionInvoker.ThreadPool.Invoke(invocation.Invoke);
                    return ScheduledWorkHandle.NullHandle;
                }

                // Queue the work item
                var currentTime = DateTime.UtcNow;
                // The int is widened to long before multiplying, so a 250 ms delay becomes
                // 2,500,000 ticks after currentTime.
                var workItemTime = currentTime.AddTicks(millisecondsDelay * TimeSpan.TicksPerMillisecond);
                var priorityItem = m_workItems.Enqueue(invocation, workItemTime);

                // This work item has now become the new head (first item to run) in the timer
                // queue, so update the timer.
                if (workItemTime < m_nextWorkItemTime)
                {
                    var timeBeforeNextWorkItem = workItemTime - currentTime;
                    m_nextWorkItemTime = workItemTime;
                    // Re-arming happens only when the new job is due before the current target;
                    // for that 250 ms job the timer fires once after 250 ms, with no period.
                    m_timer.Change(timeBeforeNextWorkItem.Ticks / TimeSpan.TicksPerMillisecond, Timeout.Infinite);
                }

                return new ScheduledWorkHandle(this, priorityItem);
            }
        }

        internal void CancelWorkItem(PriorityQueue<IDelegateInvocation, DateTime>.PriorityItem priorityItem)
        {
            if (Disposed)
                return;

            lock (m_workItems)
            {
                // The index is captured before Remove. Index 0 is the head, the job the timer is
                // armed for, and cancelling any other job leaves the timer untouched.
                var workItemToCancelIndex = priorityItem.Index;
                m_workItems.Remove(priorityItem);

                if (workItemToCancelIndex == 0)
                {
                    if (m_workItems.Count == 0)
                    {
                        // We just canceled the one and only work item.
                        m_nextWorkItemTime = DateTime.MaxValue;
                        m_timer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                    else
                    {
                        // We need to update the timer because we just canceled the next
                        // item to run.
                        var firstWorkItem = m_workItems.PeekPriorityItem();
                        var currentTime = DateTime.UtcNow;
                        var timeBeforeNextWorkItem = firstWorkItem.Priority - currentTime;
                        m_nextWorkItemTime = firstWorkItem.Priority;
                        // The head may already be overdue, giving a negative span; Math.Max turns
                        // that into 0 so the timer fires immediately, since Timer.Change rejects
                        // negatives other than Timeout.Infinite.
                        m_timer.Change(Math.Max(0, timeBeforeNextWorkItem.Ticks / TimeSpan.TicksPerMillisecond), Timeout.Infinite);
                    }
                }
            }
        }

        void OnTimer_Callback(object state)
        {
            // Catch exceptions coming from the scheduler itself. Custom work items exceptions are
            // handle below.
            try
            {
                IDelegateInvocation headWorkItem;

                lock (m_workItems)
                {
                    // The timer always fires 1 millisecond late, so we need a bigger threshold than 0 
                    // to cover that bug.
                    if (m_workItems.Count == 0) return;

                    var currentTime = DateTime.UtcNow;
                    var nextWorkItem = m_workItems.PeekPriorityItem();
                    var timeBeforeNextWorkItem = nextWorkItem.Priority - currentTime;

                    // If the next work item to be scheduled is already due, break out and invoke it below
                    // in case we already waited too long in the lock.
                    if (timeBeforeNextWorkItem.Ticks > MinimumTimerDueTimeInTick)
                    {
                        m_timer.Change(timeBeforeNextWorkItem.Ticks / 10000, Timeout.Infinite);
                        return;
                    }

                    // Reset before dequeuing so that, if the loop below empties the queue, the
                    // next QueueWorkItem call re-arms the timer.
                    m_nextWorkItemTime = DateTime.MaxValue;
                    headWorkItem = m_workItems.Dequeue();

                    List<IDelegateInvocation> extraWorkItems = null;

                    // Uses the same currentTime snapshot to collect every further job within the
                    // threshold, in due order, stopping at the first one that is not yet due.
                    while (m_workItems.Count > 0)
                    {
                        nextWorkItem = m_workItems.PeekPriorityItem();
                        timeBeforeNextWorkItem = nextWorkItem.Priority - currentTime;

                        if (timeBeforeNextWorkItem.Ticks <= MinimumTimerDueTimeInTick)
                        {
                            if (extraWorkItems == null)
                            {
                                extraWorkItems = new List<IDelegateInvocation>();
                                extraWorkItems.Add(headWorkItem);
                            }

                            extraWorkItems.Add(m_workItems.Dequeue());
                        }
                        else
                        {
                            // The remaining head becomes the new timer target, so later
                            // earlier-due jobs can still pre-empt it.
                            m_nextWorkItemTime = nextWorkItem.Priority;
                            m_timer.Change(timeBeforeNextWorkItem.Ticks / 10000, Timeout.Infinite);
                            break;
                        }
                    }

                    // Each collected job is queued to the pool separately with its own try/catch,
                    // so one job throwing does not keep the others from running.
                    if (extraWorkItems != null)
                    {
                        // There are multiple items to invoke: go with ThreadPool.QueueUserWorkItem
                        foreach (var workToInvoke in extraWorkItems)
                        {
                            var workToInvokeLocal = workToInvoke;
                            ThreadPool.QueueUserWorkItem(o =>
                            {
                                try
                                {
                                    workToInvokeLocal.Invoke();
                                }
                                catch (Exception ex)
                                {
                                    s_logger.TraceWarning(ex, "Uncaught exception thrown in WorkScheduler");
                                }
                            });
                        }

                        // The head is already in extraWorkItems, so returning here keeps it from
                        // running a second time below.
                        return;
                    }
                }

                // This can throw if BeginInvoke is specified on Windows form controls
                // whenever the Windows message pump has not been running
                try
                {
                    // No extra work items: go a little faster and go synchronously
                    headWorkItem.Invoke();
                }
                catch (Exception ex)
                {
                    // Job exceptions are logged and swallowed so the timer thread and later jobs
                    // are unaffected.
                    s_logger.TraceWarning(ex, "Uncaught exception thrown in WorkScheduler");
                }
            }
            catch (Exception ex)
            {
                // Catches failures in the scheduling logic itself; the lock is released as the
                // exception leaves the lock block.
                s_logger.TraceWarning(ex, "Internal exception in WorkScheduler");
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (Disposed)
                return;

            Disposed = true;

            if (disposing)
            {
                // Only the timer is disposed, so jobs still in the queue are never run; repeated
                // calls return early through the Disposed check.
                m_timer.Dispose();
            }
        }
    }
}
