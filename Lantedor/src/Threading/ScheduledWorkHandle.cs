/*
 * Wraps one item queued on a WorkScheduler so the caller can cancel it later: Cancel hands the
 * stored priority-queue item back to the scheduler that created the handle. NullHandle is one
 * shared handle whose Cancel does nothing.
 */
using Lantedor.Collections;
using System;

namespace Lantedor.Threading
{
    public class ScheduledWorkHandle
    {
        public static readonly ScheduledWorkHandle NullHandle = new VoidScheduledWorkHandle();

        private readonly WorkScheduler m_context;
        private readonly PriorityQueue<IDelegateInvocation, DateTime>.PriorityItem m_priorityItem;

        internal ScheduledWorkHandle(WorkScheduler context, PriorityQueue<IDelegateInvocation, DateTime>.PriorityItem priorityItem)
        {
            m_context = context;
            m_priorityItem = priorityItem;
        }

        public virtual void Cancel()
        {
            m_context.CancelWorkItem(m_priorityItem);
        }

        private class VoidScheduledWorkHandle : ScheduledWorkHandle
        {
            internal VoidScheduledWorkHandle() : base(null, null)
            {
            }

            /// <summary>
            /// Built with no scheduler and no item, so Cancel is overridden to skip the call
            /// through the null context.
            /// </summary>
            public override void Cancel()
            {
                //This represents a completed item
            }
        }
    }
}
