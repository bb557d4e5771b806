/*
 * Provides a one-shot signal: the first Set completes an internal TaskCompletionSource with the
 * placeholder VoidType.Value, and later calls change nothing. Awaiting the object awaits that
 * task. Disposing before Set cancels the task, so awaiters get a cancellation instead of waiting
 * for ever.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Lantedor.Threading.Tasks;

namespace Lantedor.Concurrency.Tasks
{
    /// <summary>
    /// Object that triggers with the first call of Set().
    /// </summary>
    public class AsyncOneTimeEvent : Disposable
    {
        readonly TaskCompletionSource<VoidType> m_completion;

        public Task Task => m_completion.Task;

        /// <summary>
        /// Constructor.
        /// </summary>
        public AsyncOneTimeEvent()
        {
            m_completion = new TaskCompletionSource<VoidType>();
        }

        public void Set()
        {
            m_completion.TrySetResult(VoidType.Value);
        }

        public TaskAwaiter GetAwaiter() => Task.GetAwaiter();

        protected override void OnDispose()
        {
            m_completion.TrySetCanceled();
            base.OnDispose();
        }
    }
}
