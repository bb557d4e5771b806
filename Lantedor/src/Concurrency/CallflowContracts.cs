/*
 * Contracts of the callflow engine: a callflow is an IEnumerator<IContinuation> whose yielded
 * continuations (ContinuationBase) resume it through its ICallflowContext; Callflow.BeginExecute
 * returns an ICallFlowAsyncResult.
 */
using System;

namespace Lantedor.Concurrency
{
    public interface IContinuation
    {
    }

    public interface ICallflowContext
    {
        void Continue();
    }

    public delegate void CallFlowAsyncCallback(ICallFlowAsyncResult asyncResult);

    public interface ICallFlowAsyncResult : IAsyncResult
    {
        object Result { get; }
        Exception Exception { get; }
        object EndExecute();
        object EndExecuteSilent(out Exception ex);
        void Abort();
    }

    public enum ExecutionState
    {
        Cancelled,
        Error,
        ThresholdReached,
        TimeoutReached
    }
}

namespace Lantedor.Concurrency
{
    using System.Threading.Tasks;

    /// <summary>
    /// A pending operation of the async primitives (semaphore, events): its task, and a way to
    /// cancel it.
    /// </summary>
    public interface IAsyncOperation
    {
        Task Task { get; }
        void Cancel();
    }
}

namespace Lantedor.Concurrency.Tasks
{
    using System;
    using System.Threading.Tasks;

    public interface IAsyncEnumerable<out T>
    {
        IAsyncEnumerator<T> GetEnumerator();
    }

    public interface IAsyncEnumerator<out T> : IDisposable
    {
        T Current { get; }
        Task<bool> MoveNextAsync();
    }

    /// <summary>
    /// The buffer of AsyncEnumerator; AsyncEnumerator only creates it so far.
    /// </summary>
    public class AsyncQueue<T>
    {
    }
}
