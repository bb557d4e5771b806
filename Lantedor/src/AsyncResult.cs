using System;
using System.Threading;
using Lantedor.Threading;

namespace Lantedor
{
    /// <summary>
    /// Represents the status of an asynchronous call.
    /// </summary>
    /// <typeparam name="TResult">The type of the result.</typeparam>
    /// <remarks>This class only extends the base class to add a result object. Every other logic is implemented in base class.</remarks>
    public class AsyncResult<TResult> : AsyncResult
    {
        /// <summary>
        /// Gets the result of the operation. Can be null.
        /// </summary>
        /// <value>The result.</value>
        public TResult Result { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:AsyncResult`1"/> class.
        /// </summary>
        public AsyncResult() : this((AsyncCallback)null, null) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:AsyncResult`1"/> class.
        /// </summary>
        /// <param name="callback">The callback to execute upon completion. Can be null.</param>
        public AsyncResult(AsyncCallback callback) : this(callback, null) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:AsyncResult`1"/> class.
        /// </summary>
        /// <param name="callback">The callback to execute upon completion. Can be null.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests. Can be null.</param>
        public AsyncResult(AsyncCallback callback, object state) : base(callback, state) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:AsyncResult`1"/> class.
        /// </summary>
        /// <param name="callback">The callback to execute upon completion. Can be null.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests. Can be null.</param>
        /// <param name="millisecondsTimeout">The delay to use before timing out the operation. -1 to disable timeout.</param>
        public AsyncResult(AsyncCallback callback, object state, int millisecondsTimeout) : base(callback, state, millisecondsTimeout) { }

        /// <summary>
        /// Creates an already completed result.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="cb">The callback.</param>
        /// <param name="state">The state.</param>
        /// <returns>an AsyncResult</returns>
        public static AsyncResult<TResult> CreateCompleted(TResult value, AsyncCallback cb, object state)
        {
            return AsyncResult.CreateCompleted<TResult>(value, cb, state);
        }

        /// <summary>
        /// Signals that the operation has completed with the specified result.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <returns>True if the call resulted in completion, false if the operation completed previously.</returns>
        public bool Complete(TResult result)
        {
            lock (m_lock)
            {
                if (!IsCompleted)
                    Result = result;
                return base.Complete((Exception)null);
            }
        }

        /// <summary>
        /// Completes the specified result asynchronously. Use with caution when calling EndXXXX function. (deadlock potential)
        /// </summary>
        /// <param name="result">The result.</param>
        public void CompleteAsync(TResult result)
        {
            ActionInvoker.ThreadPool.Invoke(() => Complete(result));
        }

        /// <summary>
        /// Signals that the operation has completed with the specified result, using this thread.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <returns>True if the call resulted in completion, false if the operation completed previously.</returns>
        public bool CompleteSynchronously(TResult result)
        {
            lock (m_lock)
            {
                if (!IsCompleted)
                    Result = result;
                return base.CompleteSynchronously(null);
            }
        }

        /// <summary>
        /// Blocks until completed and returns the result. If the operation raised an exception it is raised again. Returns an exception of type InvalidOperationException if called more than once.
        /// </summary>
        /// <returns>The result returned directly from subclass if any.</returns>
        [System.Diagnostics.DebuggerHidden, System.Diagnostics.DebuggerStepThrough]
        public virtual TResult EndInvoke()
        {
            // Wait for operation to complete (if not already) 
            // and raise the exception if one occured.
            base.EndInvoke();

            return Result;
        }


    }
}
