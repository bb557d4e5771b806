using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Lantedor.Threading.Tasks
{
    /// <summary>
    ///     Defines a thread that dispatches tasks in a first-in-first-out manner
    /// </summary>
    public interface ILogicalWorkerThread
    {
        /// <summary>
        ///     Gets an object that indicates whether the current await point completed
        ///     synchronously and whether the continuation captures and resumes on the 
        ///     correct synchronization context.
        /// </summary>
        /// <returns>
        ///     An object that indicates whether the current await point completed 
        ///     synchronously and whether the continuation captures and resumes on
        ///     the correct synchronization context.
        /// </returns>
        IThreadSwitchAwaiter SwitchToThread();

        /// <summary>
        ///     Dispatches the specified <paramref name="action"/> asynchronously to the worker thread
        /// </summary>
        /// <param name="action">
        ///     Type System.Action representing the action to dispatch
        /// </param>
        /// <param name="dispatchFailedHandler">
        ///     An optional handler called if the dispatching to the worker thread failed
        /// </param>
        void QueueAction(
            Action action,
            Action dispatchFailedHandler = null);

        /// <summary>
        ///     Dispatches the specified <paramref name="action"/> asynchronously to the worker thread
        /// </summary>
        /// <param name="action">
        ///     Type System.Action&lt;T&gt; representing the action to dispatch
        /// </param>
        /// <param name="dispatchFailedHandler">
        ///     An optional handler called if the dispatching to the worker thread failed
        /// </param>
        void QueueAction<TState>(
            Action<TState> action,
            TState state,
            Action<TState> dispatchFailedHandler = null);

        /// <summary>
        ///     Queues the specified action to be executed asynchronously on the worker thread
        /// </summary>
        /// <remarks>
        ///     The returned task is a better alternative to calling QueueWorkItem, as exceptions
        ///     that occur during the execution in the worker thread are stored in the task
        /// </remarks>
        Task ExecuteAsync(Action action);

        /// <summary>
        ///     Queues the specified action to be executed asynchronously on the worker thread
        /// </summary>
        /// <remarks>
        ///     The returned task is a better alternative to calling QueueWorkItem, as exceptions
        ///     that occur during the execution in the worker thread are stored in the task
        /// </remarks>
        Task ExecuteAsync<TState>(Action<TState> action, TState state);

        /// <summary>
        ///     Queues the specified function to be executed asynchronously on the worker thread
        /// </summary>
        /// <remarks>
        ///     The returned task is a better alternative to calling QueueWorkItem, as exceptions
        ///     that occur during the execution in the worker thread are stored in the task
        /// </remarks>
        Task<TResult> ExecuteAsync<TResult>(Func<TResult> func);

        /// <summary>
        ///     Queues the specified function to be executed asynchronously on the worker thread
        /// </summary>
        /// <remarks>
        ///     The returned task is a better alternative to calling QueueWorkItem, as exceptions
        ///     that occur during the execution in the worker thread are stored in the task
        /// </remarks>
        Task<TResult> ExecuteAsync<TState, TResult>(Func<TState, TResult> func, TState state);
    }

    /// <summary>
    ///     Provider an awaiter for switching into a logical thread.
    /// </summary>
    public interface IThreadSwitchAwaiter
    {
        /// <summary>
        ///     Gets an object that indicates whether the current await point completed
        ///     synchronously and whether the continuation captures and resumes on the 
        ///     correct synchronization context.
        /// </summary>
        /// <returns>
        ///     An object that indicates whether the current await point completed 
        ///     synchronously and whether the continuation captures and resumes on
        ///     the correct synchronization context.
        /// </returns>
        IThreadSwitchAwaitable GetAwaiter();
    }

    /// <summary>
    ///     An awaitable object that indicates whether the current await point completed
    ///     synchronously and whether the continuation captures and resumes on the 
    ///     correct synchronization context.
    /// </summary>
    /// <remarks>
    ///     This method is intended for compiler use rather than use directly 
    ///     in code.
    /// </remarks>
    public interface IThreadSwitchAwaitable : INotifyCompletion
    {
        /// <summary>
        ///     Gets whether the task being awaited is completed
        /// </summary>
        bool IsCompleted { get; }

        /// <summary>
        ///     No-op method that is called when awaiting completes
        /// </summary>
        /// <remarks>
        ///     This method is intended for compiler use rather than use directly 
        ///     in code.
        /// </remarks>
        void GetResult();
    }
}
