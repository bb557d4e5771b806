using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Lantedor.Threading.Tasks
{
    /// <summary>
    /// Awaiter for use with a <see cref="WorkerThread"/>.
    /// </summary>
    public sealed class WorkerThreadAwaiter : INotifyCompletion
    {
        /// <summary>
        /// Gets whether the await is completed.
        /// </summary>
        public bool IsCompleted
        {
            get { return m_thread.IsSameThread; }
        }

        public WorkerThreadAwaiter(WorkerThread thread)
        {
            m_thread = thread;
        }

        /// <summary>
        /// Gets the awaiter.
        /// </summary>
        /// <returns>The awaiter.</returns>
        public WorkerThreadAwaiter GetAwaiter()
        {
            return this;
        }

        /// <summary>
        /// Adds a continuation to the <see cref="WorkerThread"/>.
        /// </summary>
        /// <param name="continuation">The action to contine with.</param>
        public void OnCompleted(Action continuation)
        {
            if (m_thread.Disposed)
            {
                m_exception = new ObjectDisposedException("WorkerThread");
                continuation();

                return;
            }

            try
            {
                if (!m_thread.QueueWorkItem(continuation))
                {
                    m_exception = new InvalidOperationException("FinalWorkItem called.");
                    continuation();
                }
            }
            catch (Exception ex)
            {
                m_exception = ex;
                continuation();
            }
        }

        /// <summary>
        /// Gets the result of the queued completion.
        /// </summary>
        public void GetResult()
        {
            var exception = m_exception;
            if (exception != null)
            {
                ExceptionDispatchInfo.Capture(exception).Throw();
            }
        }

        private readonly WorkerThread m_thread;
        private Exception m_exception;
    }
}
