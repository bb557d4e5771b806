/*
 * Wraps a TaskCompletionSource so a value can be awaited directly or read through Task. SetValue
 * and SetException use the Try methods, so only the first outcome reaches awaiters. Disposing
 * cancels an unset value, so awaiters stop waiting.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Lantedor.Concurrency.Tasks
{
    /// <summary>
    /// Represents a value that can be awaited without blocking the thread while it is being set.
    /// </summary>
    public class AsyncValue<T> : Disposable
    {
        readonly TaskCompletionSource<T> m_completion;

        /// <summary>
        /// Task that represents the value being set
        /// </summary>
        public Task<T> Task { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public AsyncValue()
        {
            m_completion = new TaskCompletionSource<T>();
            Task = m_completion.Task;
        }
        public void SetValue(T value)
        {
            if (m_completion.TrySetResult(value))
                Task = System.Threading.Tasks.Task.FromResult(value);
        }

        public void SetException(Exception ex)
        {
            m_completion.TrySetException(ex);
        }

        /// <summary>
        /// Awaiting uses the completion's own task, not the Task property.
        /// </summary>
        public TaskAwaiter<T> GetAwaiter() => m_completion.Task.GetAwaiter();

        protected override void OnDispose()
        {
            m_completion.TrySetCanceled();
            base.OnDispose();
        }
    }
}
