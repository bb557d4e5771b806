using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.Diagnostics.Logging;
using Lantedor.Diagnostics.Performance;
using Lantedor.Threading.Tasks;


namespace Lantedor.Concurrency.Tasks
{
    /// <summary>
    /// Helper class to easily implement an asynchronous object with optional async methods and ensure safe thread access.
    /// </summary>
    public class AsyncWorker : IDisposable
    {
        private readonly AsyncLock              m_lock;
        private readonly ILogger                m_executionLogger;
        private readonly Stopwatch              m_executionTimeStopwatch;
        private readonly Func<Task<IDisposable>, object, ExecutionScope> m_onLockTakenCallback;

        private Delegate m_currentlyExecutingMethod;
        
        
        private NumberOfPerformanceCounter m_pendingOperationsCounter;
        private NumberOfPerformanceCounter m_completedOperationsCounter;
        private RateOfCountsPerSecondPerformanceCounter m_operationsPerSecondCounter;

        #region Life Cycle
        
        /// <inheritdoc />
        private AsyncWorker(string name, ILogger executionLogger)
        {
            m_lock                   = new AsyncLock(name);
            m_executionTimeStopwatch = new Stopwatch();
            m_executionLogger        = executionLogger ;
            m_onLockTakenCallback    = OnLockTakenAsynchronously;
        }

        /// <summary>
        /// Creates an instance of the <see cref="AsyncWorker"/>.
        /// </summary>
        /// <param name="name">The name associated with the AsyncLock, allowing us to identify a deadlock encountered by a given lock or to monitor stats per lock category.</param>
        /// <param name="allowSynchronousExecution">If true, this worker will try to execute synchronously. May cause deadlocks if used incorrectly.</param>
        /// <param name="executionLogger">Optional logger use to trace method entries and exits with execution time and performance tracing.</param>
        /// <returns>An instance of the async worker.</returns>
        public static AsyncWorker Create(
            string name                                               = null,
            bool   allowSynchronousExecution                          = false,
            ILogger executionLogger                                   = null,
            NumberOfPerformanceCounter pendingOperationsCounter       = null,
            NumberOfPerformanceCounter completedOperationsCounter     = null,
            RateOfCountsPerSecondPerformanceCounter operationsPerSecondCounter = null)
        {
            var result = allowSynchronousExecution 
                ? new AsyncWorker(name, executionLogger) 
                : new SafeAsyncWorker(name, executionLogger);

            result.m_pendingOperationsCounter = pendingOperationsCounter;
            result.m_completedOperationsCounter = completedOperationsCounter;
            result.m_operationsPerSecondCounter = operationsPerSecondCounter;

            return result;
        }

        #endregion

        #region Execution Helpers

        /// <summary>
        /// Executes a given async operation in a thread-safe way.
        /// </summary>
        /// <param name="action">The method to execute.</param>
        /// <returns>A task object representing the action.</returns>
        public virtual async Task ExecuteAsync(Action action)
        {
            using (await GetLock(action).NoCapture())
            {
                action(); // We have the lock, run the operation.
            }
        }

        /// <summary>
        /// Executes a given async operation in a thread-safe way and passes a custom state parameter.
        /// </summary>
        /// <param name="action">The method to execute.</param>
        /// <param name="state">The state parameter passed to the action.</param>
        /// <typeparam name="TState">The type of the action's state.</typeparam>
        /// <returns>A task object representing the action.</returns>
        public virtual async Task ExecuteAsync<TState>(Action<TState> action, TState state)
        {
            using (await GetLock(action).NoCapture())
            {
                action(state); // We have the lock, run the operation.
            }
        }

        /// <summary>
        /// Executes a given async operation in a thread-safe way.
        /// </summary>
        /// <param name="func">The method to execute.</param>
        /// <returns>A task object representing the function.</returns>
        public virtual async Task<TResult> ExecuteAsync<TResult>(Func<TResult> func)
        {
            using (await GetLock(func).NoCapture())
            {
                return func(); // We have the lock, run the operation.
            }
        }


        /// <summary>
        /// Executes a given async operation in a thread-safe way  and passes a custom state parameter.
        /// </summary>
        /// <param name="func">The method to execute.</param>
        /// <param name="state">The state parameter passed to the action.</param>
        /// <typeparam name="TState">The type of the action's state.</typeparam>
        /// <returns>A task object representing the function.</returns>
        public virtual async Task<TResult> ExecuteAsync<TState, TResult>(Func<TState, TResult> func, TState state)
        {
            using (await GetLock(func).NoCapture())
            {
                return func(state); // We have the lock, run the operation.
            }
        }

        /// <summary>
        /// Executes a given async operation in a thread-safe way.
        /// </summary>
        /// <param name="asyncAction">The method to execute.</param>
        /// <returns>A task object representing the action.</returns>
        public virtual async Task ExecuteAsync(Func<Task> asyncAction)
        {
            using (await GetLock(asyncAction).NoCapture())
            {
                await asyncAction().NoCapture(); // We have the lock, run the operation.
            }
        }


        /// <summary>
        /// Executes a given async operation in a thread-safe way.
        /// </summary>
        /// <param name="asyncAction">The method to execute.</param>
        /// <param name="state">The state parameter passed to the action.</param>
        /// <typeparam name="TState">The type of the action's state.</typeparam>
        /// <returns>A task object representing the action.</returns>
        public virtual async Task ExecuteAsync<TState>(Func<TState, Task> asyncAction, TState state)
        {
            using (await GetLock(asyncAction).NoCapture())
            {
                await asyncAction(state).NoCapture(); // We have the lock, run the operation.
            }
        }

        /// <summary>
        /// Executes a given async operation in a thread-safe way.
        /// </summary>
        /// <param name="asyncFunc">The method to execute.</param>
        /// <returns>A task object representing the function.</returns>
        public virtual async Task<TResult> ExecuteAsync<TResult>(Func<Task<TResult>> asyncFunc)
        {
            using (await GetLock(asyncFunc).NoCapture())
            {
                return await asyncFunc().NoCapture(); // We have the lock, run the operation.
            }
        }

        /// <summary>
        /// Executes a given async operation in a thread-safe way.
        /// </summary>
        /// <param name="asyncFunc">The method to execute.</param>
        /// <param name="state">The state parameter passed to the action.</param>
        /// <typeparam name="TState">The type of the action's state.</typeparam>
        /// <returns>A task object representing the function.</returns>
        public virtual async Task<TResult> ExecuteAsync<TState, TResult>(Func<TState, Task<TResult>> asyncFunc, TState state)
        {
            using (await GetLock(asyncFunc).NoCapture())
            {
                return await asyncFunc(state).NoCapture(); // We have the lock, run the operation.
            }
        }


        /// <summary>
        /// Executes a given async operation in a thread-safe way so that no concurrent operations are allowed after this one.
        /// </summary>
        /// <remarks> Once this call completes successfully, it is assumed that the object no longer needs to do work. Dispose will be called while locked.</remarks>
        /// <returns>A task object representing the method.</returns>
        public virtual async Task TeardownAsync()
        {
            using (await GetLock(null).NoCapture())
            {
                Dispose(); // We have the write lock, run dispose to cleanup.
            }
        }

        /// <summary>
        /// Executes a given async operation in a thread-safe way so that no concurrent operations are allowed after this one.
        /// </summary>
        /// <param name="action">The method to execute.</param>
        /// <remarks> Once this call completes successfully, it is assumed that the object no longer needs to do work. Dispose will be called while locked.</remarks>
        /// <returns>A task object representing the method.</returns>
        public virtual async Task TeardownAsync(Action action)
        {
            using (await GetLock(action).NoCapture())
            {
                action(); // We have the write lock, run the operation.
                Dispose(); // Dispose to cleanup.
            }
        }

        /// <summary>
        /// Executes a given async operation in a thread-safe way so that no concurrent operations are allowed after this one and passes a custom state parameter.
        /// </summary>
        /// <param name="action">The method to execute.</param>
        /// <param name="state">The state parameter passed to the action.</param>
        /// <typeparam name="TState">The type of the action's state.</typeparam>
        /// <remarks> Once this call completes successfully, it is assumed that the object no longer needs to do work. Dispose will be called while locked.</remarks>
        /// <returns>A task object representing the method.</returns>
        public virtual async Task TeardownAsync<TState>(Action<TState> action, TState state)
        {
            using (await GetLock(action).NoCapture())
            {
                action(state); // We have the write lock, run the operation.
                Dispose(); // Dispose to cleanup.
            }
        }

        /// <summary>
        /// Executes a given async operation in a thread-safe way  so that no concurrent operations are allowed after this one.
        /// </summary>
        /// <param name="func">The method to execute.</param>
        /// <remarks> Once this call completes successfully, it is assumed that the object no longer needs to do work. Dispose will be called while locked.</remarks>
        /// <returns>A task object representing the function.</returns>
        public virtual async Task<TResult> TeardownAsync<TResult>(Func<TResult> func)
        {
            using (await GetLock(func).NoCapture())
            {
                var result = func(); // We have the write lock, run the operation.
                Dispose(); // Dispose to cleanup.
                return result;
            }
        }

        /// <summary>
        /// Executes a given async operation in a thread-safe way so that no concurrent operations are allowed after this one and passes a custom state parameter.
        /// </summary>
        /// <param name="func">The method to execute.</param>
        /// <param name="state">The state parameter passed to the action.</param>
        /// <typeparam name="TState">The type of the action's state.</typeparam>
        /// <remarks> Once this call completes successfully, it is assumed that the object no longer needs to do work. Dispose will be called while locked.</remarks>
        /// <returns>A task object representing the function.</returns>
        public virtual async Task<TResult> TeardownAsync<TState, TResult>(Func<TState, TResult> func, TState state)
        {
            using (await GetLock(func).NoCapture())
            {
                var result = func(state); // We have the write lock, run the operation.
                Dispose(); // Dispose to cleanup.
                return result;
            }
        }

        /// <summary>
        /// Executes a given async operation in a thread-safe way so that no concurrent operations are allowed after this one.
        /// </summary>
        /// <param name="asyncAction">The method to execute.</param>
        /// <remarks> Once this call completes successfully, it is assumed that the object no longer needs to do work. Dispose will be called while locked.</remarks>
        /// <returns>A task object representing the action.</returns>
        public virtual async Task TeardownAsync(Func<Task> asyncAction)
        {
            using (await GetLock(asyncAction).NoCapture())
            {
                await asyncAction().NoCapture(); // We have the write lock, run the operation.
                Dispose(); // Dispose to cleanup.
            }
        }

        /// <summary>
        /// Executes a given async operation in a thread-safe way so that no concurrent operations are allowed after this one and passes a custom state parameter.
        /// </summary>
        /// <param name="asyncAction">The method to execute.</param>
        /// <param name="state">The state parameter passed to the action.</param>
        /// <typeparam name="TState">The type of the action's state.</typeparam>
        /// <remarks> Once this call completes successfully, it is assumed that the object no longer needs to do work. Dispose will be called while locked.</remarks>
        /// <returns>A task object representing the action.</returns>
        public virtual async Task TeardownAsync<TState>(Func<TState, Task> asyncAction, TState state)
        {
            using (await GetLock(asyncAction).NoCapture())
            {
                await asyncAction(state).NoCapture(); // We have the write lock, run the operation.
                Dispose(); // Dispose to cleanup.
            }
        }

        /// <summary>
        /// Executes a given async operation in a thread-safe way  so that no concurrent operations are allowed after this one.
        /// </summary>
        /// <param name="asyncFunc">The method to execute.</param>
        /// <remarks> Once this call completes successfully, it is assumed that the object no longer needs to do work. Dispose will be called while locked.</remarks>
        /// <returns>A task object representing the function.</returns>
        public virtual async Task<TResult> TeardownAsync<TResult>(Func<Task<TResult>> asyncFunc)
        {
            using (await GetLock(asyncFunc).NoCapture())
            {
                var result = await asyncFunc().NoCapture(); // We have the write lock, run the operation.
                Dispose(); // Dispose to cleanup.
                return result;
            }
        }

        /// <summary>
        /// Executes a given async operation in a thread-safe way so that no concurrent operations are allowed after this one and passes a custom state parameter.
        /// </summary>
        /// <param name="asyncFunc">The method to execute.</param>
        /// <param name="state">The state parameter passed to the action.</param>
        /// <typeparam name="TState">The type of the action's state.</typeparam>
        /// <remarks> Once this call completes successfully, it is assumed that the object no longer needs to do work. Dispose will be called while locked.</remarks>
        /// <returns>A task object representing the function.</returns>
        public virtual async Task<TResult> TeardownAsync<TState, TResult>(Func<TState, Task<TResult>> asyncFunc, TState state)
        {
            using (await GetLock(asyncFunc).NoCapture())
            {
                var result = await asyncFunc(state).NoCapture(); // We have the write lock, run the operation.
                Dispose(); // Dispose to cleanup.
                return result;
            }
        }


        /// <inheritdoc />
        public void Dispose()
        {
            m_lock.Dispose();
        }

        /// <inheritdoc />
        public bool IsDisposed => m_lock.IsDisposed;

        /// <inheritdoc />
        public string Name => m_lock.Name;

        #endregion

        #region Acquiring Execution Lock

        /// <summary>
        /// Acquires a lock that allows to control the execution. 
        /// </summary>
        /// <param name="executedMethod">The method currently being executed. Can be null during shutdown (Dispose/Teardown methods).</param>
        /// <returns>A task object that completes then the lock is taken.</returns>
        protected virtual Task<ExecutionScope> GetLock(Delegate executedMethod)
        {
            try
            {
                var lockTask = m_lock.LockAsync();

                if (lockTask.IsCompleted)
                {
                    // Fast Path before state machine.
                    return Task.FromResult(CreateExecutionScope(lockTask, executedMethod));
                }

                m_pendingOperationsCounter?.Increment();
                return lockTask.ContinueWithInline(m_onLockTakenCallback, executedMethod);
            }
            catch (Exception ex)
            {
                return TaskEx.FromException<ExecutionScope>(ex);
            }
        }

        private ExecutionScope OnLockTakenAsynchronously(Task<IDisposable> lockTask, object state)
        {
            m_pendingOperationsCounter?.Decrement();

            return CreateExecutionScope(lockTask, (Delegate)state);
        }

        private ExecutionScope CreateExecutionScope(Task<IDisposable> lockTask, Delegate callback)
        {
            return new ExecutionScope(
                owner: this,
                lockInstance: lockTask.GetResultOrRethrow(),
                executedFunction: callback);
        }

        /// <summary>
        /// Helper class to add tracing to the current method execution and ensure proper dispose.
        /// </summary>
        /// <devdoc>
        /// Do not change into a ref struct (error CS9105: Cannot define a class or member that utilizes 'ref struct' because generic arguments can't be 'ref struct')
        /// </devdoc>
        protected struct ExecutionScope : IDisposable
        {
            private readonly AsyncWorker m_owner;
            private readonly IDisposable m_lockInstance;

            /// <summary>
            /// Creates an instance of the <see cref="ExecutionScope"/>.
            /// </summary>
            /// <param name="owner">The associated <see cref="AsyncWorker"/>.</param>
            /// <param name="lockInstance">The value to dispose on <see cref="Dispose"/>.</param>
            /// <param name="executedFunction">The executed function to report and trace if perf is enabled..</param>
            public ExecutionScope(AsyncWorker owner, IDisposable lockInstance, Delegate executedFunction)
            {
                m_owner        = owner;
                m_lockInstance = lockInstance;
                m_owner.m_currentlyExecutingMethod = executedFunction;

                if (ShouldLog())
                {
                    owner.m_executionLogger.Performance?.Trace("Enter " + executedFunction.Method.Name);
                    owner.m_executionTimeStopwatch.Restart();
                }
            }

            private bool ShouldLog()
            {
                return (m_owner.m_executionLogger?.IsPerformanceEnabled ?? false) && m_owner.m_currentlyExecutingMethod != null;
            }

            /// <inheritdoc />
            public void Dispose()
            {
                if (ShouldLog())
                {
                    m_owner.m_executionLogger.Performance?.Trace("Exit {0} ({1})", m_owner.m_currentlyExecutingMethod.Method.Name, m_owner.m_executionTimeStopwatch.Elapsed);
                }

                m_owner.m_completedOperationsCounter?.Increment();
                m_owner.m_operationsPerSecondCounter?.Increment();
                
                m_owner.m_currentlyExecutingMethod = null;
                m_lockInstance.Dispose();
            }
        }

        private class SafeAsyncWorker : AsyncWorker
        {
            /// <inheritdoc />
            public SafeAsyncWorker(string name, ILogger executionLogger) : base(name, executionLogger)
            {
            }

            /// <inheritdoc />
            protected override Task<ExecutionScope> GetLock(Delegate executedMethod)
            {
                var lockTask = base.GetLock(executedMethod);

                return Task.Run(() => lockTask);
            }
        }
        #endregion

    }
}
