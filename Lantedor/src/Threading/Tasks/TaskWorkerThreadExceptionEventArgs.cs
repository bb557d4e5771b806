/*
 * Carries the worker and the exception for ExceptionOccured; the worker builds one per failing
 * item and raises it from the thread pool, with both properties set once here.
 */
using System;

namespace Lantedor.Threading.Tasks
{
    public class TaskWorkerThreadExceptionEventArgs : EventArgs
    {
        public TaskWorkerThread WorkerThread { get; private set; }

        /// <summary>
        /// Gets the exception that was occurred.
        /// </summary>
        public Exception Exception { get; private set; }

        public TaskWorkerThreadExceptionEventArgs(TaskWorkerThread workerThread, Exception exception)
        {
            WorkerThread = workerThread;
            Exception = exception;
        }
    }
}
