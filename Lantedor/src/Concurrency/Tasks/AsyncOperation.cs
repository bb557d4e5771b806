/*
 * Exposes a TaskCompletionSource through IAsyncOperation, whose Task is the source's own task.
 */
namespace Lantedor.Concurrency.Tasks
{
    using Lantedor.Concurrency;
    using System.Threading.Tasks;

    internal class AsyncOperation<T> : TaskCompletionSource<T>, IAsyncOperation
    {
        Task IAsyncOperation.Task
        {
            get { return Task; }
        }

        void IAsyncOperation.Cancel()
        {
            OnCanceled();
        }

        /// <summary>
        /// Subclasses may override cancel handling; the default TrySetCanceled has no effect once
        /// the task has completed.
        /// </summary>
        protected virtual void OnCanceled()
        {
            TrySetCanceled();
        }
    }
}
