/*
 * Routes SynchronizationContext callbacks onto a TaskWorkerThread: Post queues the callback
 * through ExecuteAsync without waiting, and Send queues it the same way, then passes the task to
 * WaitOrRethrow.
 */
using System.Threading;

namespace Lantedor.Threading.Tasks
{
    public sealed class TaskWorkerThreadContext : SynchronizationContext
    {
        private readonly TaskWorkerThread m_thread;

        public TaskWorkerThreadContext(TaskWorkerThread thread)
        {
            m_thread = thread;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            m_thread.ExecuteAsync(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            m_thread.ExecuteAsync(() => d(state)).WaitOrRethrow();
        }
    }
}
