/*
 * Declares a generic asynchronous work scheduler, an LPR result handle and a bounded result queue
 * with counters. Begin queues a function with a cancel action and completion callback, and End
 * returns the object that function produced. Shutdown returns IAsyncResult handles, and its flag
 * chooses whether pending operations are aborted. Thread priority, throttling, wait time and queue
 * length are settable properties.
 */
using System;
using System.Threading;

namespace QualaZo.LPR.Interface
{
    public interface IProcessingScheduler : IDisposable
    {
        /// <summary>
        /// The function receives its own IAsyncResult handle and an int, and its return value is
        /// what End hands back.
        /// </summary>
        IAsyncResult Begin(Func<IAsyncResult, int, object> func, Action<IAsyncResult> cancelAction, AsyncCallback asyncCallback, object objectState);
        object End(IAsyncResult result);
        IAsyncResult[] Shutdown(bool abortPendingOperation);
        void LogDiagnosticOnDeadlock();

        ThreadPriority ThreadPriority { get; set; }
        int ThrottleSleepTimeMilliseconds { get; set; }
        int MaxWaitTimeMilliseconds { get; set; }
        int NumberOfAgents { get; }
        int MaxQueueLength { get; set; }
        int QueueLength { get; }
        int RecommendedResultQueueLength { get; }
    }

    public interface ILprResult : IAsyncResult, IDisposable
    {
        ProcessResultState State { get; }
        ImageInfo ImageInfo { get; }
    }

    public interface ILprResultQueue<T> : IDisposable
    {
        bool Enqueue(T result, int millisecondsTimeout);
        T Dequeue(int millisecondsTimeout);

        bool HasRoom { get; }
        int QueueLength { get; }
        int MaxAcceptableQueueLength { get; set; }
        int MaxEffectiveQueueLength { get; }
        /// <summary>
        /// These counters are ulong, so they can count far longer than an int before wrapping.
        /// </summary>
        ulong NumberOfEnqueuedLprResults { get; }
        ulong NumberOfEnqueueIterations { get; }
        ulong NumberOfEnqueueTimeouts { get; }
        ulong NumberOfDequeuedLprResults { get; }
        ulong NumberOfDequeueIterations { get; }
        ulong NumberOfDequeueTimeouts { get; }
    }
}
