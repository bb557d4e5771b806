/*
 * Runs delegates on one dedicated background thread. Callers on any thread write invocation
 * objects into a ring buffer under a shared queue lock and pulse it; the thread waits on that
 * lock, takes up to one batch of items at a time and runs them with the lock released. The state
 * the thread shares with callers lives in a private object that refers back to its owner only
 * weakly, so an owner that is never disposed can still be collected, and the loop then ends. The
 * Begin methods wrap each item so that its result or exception completes an async-result object,
 * which the End methods read; a final item closes the queue to further work. Disposal stops the
 * loop, waits a bounded time for the thread's exit signal and aborts the thread if it has not
 * exited, so Start must run before queued items execute and Dispose must come from another thread.
 */
namespace Lantedor.Threading
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;

    using Lantedor.Collections;
    using Lantedor.Concurrency;
    using Lantedor.Threading.Tasks;

    /// <summary>
    /// Owns one background thread and the state object that thread runs on; every public queueing
    /// path ends in the private QueueWorkItem, and every exit path ends in DisposeCallflow.
    /// </summary>
    public class WorkerThread : IDisposable
    {
        /// <summary>
        /// Also used as the object name in every ObjectDisposedException thrown here, whatever
        /// ThreadName was set to.
        /// </summary>
        private const string DefaultThreadName = "WorkerThread";
        private const ThreadPriority DefaultThreadPriority = ThreadPriority.Normal;
        /// <summary>
        /// Milliseconds the parameterless Dispose waits for the worker loop to exit before the
        /// thread is aborted.
        /// </summary>
        private const int DefaultTimeout = 1000;

        private bool m_disposed;
        /// <summary>
        /// Null until Start creates the thread and again after disposal finishes, so IsSameThread
        /// reports false in both states.
        /// </summary>
        private Thread m_thread;

        /// <summary>
        /// Gets a value indicating whether the worker thread has been disposed
        /// </summary>
        public bool Disposed
        {
            get
            {
                return m_disposed;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the current thread is the worker thread
        /// </summary>
        public bool IsSameThread
        {
            get
            {
                bool result = false;
                // Before Start and after Dispose there is no thread to compare with, so the answer
                // stays false rather than failing on a null thread.
                if (m_thread != null)
                {
                    result = m_thread.ManagedThreadId == Thread.CurrentThread.ManagedThreadId;
                }

                return result;
            }
        }

        /// <summary>
        /// Gets the number of invocations queued on the worker thread.
        /// </summary>
        public int QueueCount
        {
            get
            {
                // The state object reads the ring buffer size under QueueLock, so the count is
                // consistent with concurrent writers and with the worker taking a batch.
                return m_workerThreadState.QueueCount;
            }
        }

        /// <summary>
        /// Gets the name of this <see cref="WorkerThread"/> instance.
        /// </summary>
        public string ThreadName { get; private set; }

        /// <summary>
        /// Gets the priority of this <see cref="WorkerThread"/> instance.
        /// </summary>
        public ThreadPriority ThreadPriority { get; private set; }

        /// <summary>
        /// Holds everything the worker thread touches; it is passed to the thread as its start
        /// argument and set to null once disposal completes.
        /// </summary>
        private WorkerThreadState m_workerThreadState;

        /// <summary>
        /// Occurs when an exception is thrown in the user delegate invoked by the worker thread.
        /// </summary>
        public event ExceptionHandler UnhandledException;

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkerThread"/> class with the default values.
        /// </summary>
        public WorkerThread()
            : this(DefaultThreadName, DefaultThreadPriority)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkerThread"/> class with the default priority.
        /// </summary>
        /// <param name="threadName">Specifies the name of the worker thread.</param>
        public WorkerThread(string threadName)
            : this(threadName, DefaultThreadPriority)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkerThread" /> class.
        /// </summary>
        /// <param name="threadName">Specifies the name of the worker thread.</param>
        /// <param name="threadPriority">Specifies the priority of the worker thread.</param>
        public WorkerThread(string threadName, ThreadPriority threadPriority)
            : this(threadName, threadPriority, true)
        {
        }

        /// <summary>
        /// The sole purpose of this lock is ensure <see cref="Dispose"/> is thread-safe.
        /// </summary>
        private readonly object m_lockDispose = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkerThread" /> class.
        /// </summary>
        /// <param name="threadName">Specifies the name of the worker thread.</param>
        /// <param name="threadPriority">Specifies the priority of the worker thread.</param>
        /// <param name="startNow">If <b>true</b> then the worker thread will start
        /// immediately and will start accepting tasks.</param>
        /// <param name="queueBatchSize">Size of the work item queues.</param>
        public WorkerThread(string threadName, ThreadPriority threadPriority, bool startNow, int queueBatchSize = 100)
        {
            // The state must exist before Start, which hands it to the new thread. queueBatchSize
            // sets how many queued items one pass of the worker can take under the lock, e.g. 100
            // means at most 100 per pass; a negative value throws when the batch array is
            // allocated.
            m_workerThreadState = new WorkerThreadState(this, queueBatchSize);
            ThreadName = threadName;
            ThreadPriority = threadPriority;
            // With startNow false the state already accepts work, so items can be queued now and
            // will run once Start is called.
            if (startNow)
            {
                Start();
            }
        }

        /// <summary>
        /// Releases all resources used by the worker thread.
        /// </summary>
        public void Dispose()
        {
            // Uses the one-second DefaultTimeout for the graceful exit before the worker is
            // aborted.
            Dispose(DefaultTimeout);
        }

        /// <summary>
        /// Impregnates the work queue with a special operation that gracefully disposes the worker thread.
        /// If the worker thread fails to dispose within the specified timeframe it gets ruthlessly aborted.
        /// </summary>
        /// <param name="millisecondsTimeout">The timeout in milliseconds to consider the worked thread has failed to exit.</param>
        public IEnumerator<IContinuation> DisposeCallflow(int millisecondsTimeout)
        {
            // Only the first caller gets past this check and marks the instance disposed; later or
            // concurrent calls end the enumerator at once, so repeated Dispose calls do nothing.
            lock (m_lockDispose)
            {
                if (m_disposed)
                {
                    yield break;
                }
                else
                {
                    m_disposed = true;
                }
            }

            // Make sure no work item will queue after this request
            m_workerThreadState.AcceptWorkItem = false;

            // If Start was never called there is no thread to stop, so the code goes straight to
            // dropping its references.
            if (m_workerThreadState.IsRunning)
            {
                // Stop the running flag from now on
                m_workerThreadState.IsRunning = false;

                // Pulse the queue to initiate the dispose operation
                lock (m_workerThreadState.QueueLock)
                {
                    // The pulse wakes the worker out of Monitor.Wait so it sees IsRunning false
                    // now rather than after its 3 second timeout. RunDelegate re-reads IsRunning
                    // under this same lock, so no further batch is taken; a batch whose loop has
                    // already begun runs to its end.
                    Monitor.Pulse(m_workerThreadState.QueueLock);
                }

                // Wait until the worker thread exits.

                WaitContinuation threadExitContinuation = null;
                // The worker sets ThreadExited and the exit event together while holding this
                // lock as it exits; checking the flag here avoids building a wait on a thread
                // that has already finished.
                lock (m_workerThreadState.ThreadExitLock)
                {
                    // Thread might have already exited naturally
                    // The code here assumes Dipose is always called from another thread.
                    if (!m_workerThreadState.ThreadExited)
                    {
                        threadExitContinuation = new WaitContinuation(m_workerThreadState.ThreadExitEvent, millisecondsTimeout);
                    }
                }
                if (threadExitContinuation != null)
                {
                    // The enumerator is driven by Callflow; this yields a wait on the exit event
                    // bounded by millisecondsTimeout, and the code below runs when the driver
                    // resumes the enumerator and the continuation reports whether the wait timed
                    // out.
                    yield return threadExitContinuation;

                    // If the thread failed to exit in the specified timeout
                    // we abort it forcibly
                    if (threadExitContinuation.TimedOut)
                    {
                        // Thread.Abort raises ThreadAbortException inside the worker, interrupting
                        // whatever item it is running; any failure of the abort call itself is
                        // ignored because the instance is already marked disposed.
                        try
                        {
                            m_thread.Abort();
                        }
                        catch
                        {
                            // We don't care if exceptions are thrown here since
                            // the worker thread is considered already disposed
                        }
                    }
                }
            }

            // After this point, the thread has been 
            // either exited naturally or aborted by system.
            m_thread = null;
            // Both references are dropped only after the worker has exited, been aborted, or never
            // started, so nothing here still needs them.
            m_workerThreadState = null;
        }

        /// <summary>
        /// Impregnates the work queue with a special operation that gracefully disposes the worker thread.
        /// If the worker thread fails to dispose within the specified timeframe it gets ruthlessly aborted.
        /// </summary>
        /// <param name="millisecondsTimeout">The timeout in milliseconds to consider the worked thread has failed to exit.</param>
        public void Dispose(int millisecondsTimeout)
        {
            // The worker cannot wait for its own loop to exit: the loop is busy running the very
            // item that called Dispose, so the wait could only end by timeout and by aborting the
            // caller. The call is refused instead.
            if (IsSameThread)
            {
                throw new InvalidOperationException("This method cannot be called from the worker thread");
            }

            // Hands the dispose enumerator to Callflow.Execute, which drives its steps, including
            // the bounded wait for the worker to exit.
            Callflow.Execute(DisposeCallflow(millisecondsTimeout));
        }

        /// <summary>
        /// Gets an object which may be used to await this task.
        /// </summary>
        /// <returns>An object used to await this task.</returns>
        public WorkerThreadAwaiter GetAwaiter()
        {
            // Supplies the awaiter that the compiler's await pattern looks for, so code can await
            // a WorkerThread; what the await does is defined by WorkerThreadAwaiter.
            return new WorkerThreadAwaiter(this);
        }

        /// <summary>
        /// Requests the worker thread to invoke a delegate method. The system will use an IAsyncResult object
        /// to execute the method on the worker thread.
        /// </summary>
        /// <param name="finalMethod">Delegate method to invoke on the worker thread.</param>
        /// <param name="callback">Callback method invoked when the operation completes.</param>
        /// <param name="state">State permitting to preserve the object across the operation.</param>
        /// <returns>An IAsyncResult object that can be used to retrieved the result of the asynchronous operation .</returns>
        public IAsyncResult BeginFinalWorkItem(Action finalMethod, AsyncCallback callback, object state)
        {
            // The result object is created first so that both outcomes complete the same object:
            // an exception from the final method on the worker, or a refusal to queue it.
            var asyncResult = new AsyncResult(callback, state);

            // Runs on the worker. Catching here keeps the method's exception off the
            // UnhandledException path and records it on the result instead, with null meaning
            // success.
            Action action = () =>
            {
                Exception exToCatch = null;
                try
                {
                    finalMethod();
                }
                catch (Exception ex)
                {
                    exToCatch = ex;
                }
                asyncResult.Complete(exToCatch);
            };

            try
            {
                // QueueFinalWorkItem throws ObjectDisposedException after disposal and
                // InvalidOperationException once the queue is closed; the catch below turns both
                // into a completed result, so this method returns rather than throwing.
                QueueFinalWorkItem(action);
            }
            catch (Exception ex)
            {
                asyncResult.Complete(ex);
            }
            return asyncResult;
        }

        /// <summary>
        /// Requests the worker thread to invoke a work item. The system will use an IAsyncResult object
        /// to execute the method on the worker thread.
        /// </summary>
        /// <param name="method">A delegate specifying the work item.</param>
        /// <param name="callback">Callback method invoked when the operation completes.</param>
        /// <param name="state">State permitting to preserve the object across the operation.</param>
        /// <returns>An IAsyncResult object that can be used to retrieved the result of the asynchronous operation .</returns>
        public IAsyncResult BeginWorkItem(Action method, AsyncCallback callback, object state)
        {
            // The void Begin overloads differ only in how their arguments are bound into an
            // invocation object; all of them funnel into the private BeginWorkItem that takes an
            // IDelegateInvocation.
            return BeginWorkItem(new DelegateInvocation(method), callback, state);
        }

        /// <summary>
        /// Requests the worker thread to invoke a work item. The system will use an IAsyncResult object
        /// to execute the method on the worker thread.
        /// </summary>
        /// <typeparam name="T">Work item argument type.</typeparam>
        /// <param name="method">A delegate specifying the work item.</param>
        /// <param name="arg">Work item argument.</param>
        /// <param name="callback">Callback method invoked when the operation completes.</param>
        /// <param name="state">State permitting to preserve the object across the operation.</param>
        /// <returns>An IAsyncResult object that can be used to retrieved the result of the asynchronous operation .</returns>
        [SuppressMessage("Microsoft.Design", "CA1007:UseGenericsWhereAppropriate", Justification = "Parameters are used to define the type of the work item to pass to BeginWorkItem.")]
        public IAsyncResult BeginWorkItem<T>(Action<T> method, T arg, AsyncCallback callback, object state)
        {
            // The argument is evaluated at this call, not when the item runs; a reference-type
            // argument still points at the same object, so changes made to that object before the
            // item runs are visible to it.
            return BeginWorkItem(new DelegateInvocation<T>(method, arg), callback, state);
        }

        /// <summary>
        /// Requests the worker thread to invoke a work item. The system will use an IAsyncResult object
        /// to execute the method on the worker thread.
        /// </summary>
        /// <typeparam name="TResult">Type of result of the work item</typeparam>
        /// <param name="method">A delegate specifying the work item.</param>
        /// <param name="callback">Callback method invoked when the operation completes.</param>
        /// <param name="state">State permitting to preserve the object across the operation.</param>
        /// <returns>An IAsyncResult object that can be used to retrieved the result of the asynchronous operation .</returns>
        public IAsyncResult BeginWorkItem<TResult>(Func<TResult> method, AsyncCallback callback, object state)
        {
            // Function overloads go through the TResult variant, so the object returned is an
            // AsyncResult<TResult> and must be read with EndWorkItem<TResult> using the same type
            // argument.
            return BeginWorkItem<TResult>(new FunctionInvocation<TResult>(method), callback, state);
        }

        /// <summary>
        /// Requests the worker thread to invoke a work item. The system will use an IAsyncResult object
        /// to execute the method on the worker thread.
        /// </summary>
        /// <typeparam name="T1">First work item argument type.</typeparam>
        /// <typeparam name="T2">Second work item argument type.</typeparam>
        /// <param name="method">A delegate specifying the work item.</param>
        /// <param name="arg1">First work item argument.</param>
        /// <param name="arg2">Second work item argument.</param>
        /// <param name="callback">Callback method invoked when the operation completes.</param>
        /// <param name="state">State permitting to preserve the object across the operation.</param>
        /// <returns>An IAsyncResult object that can be used to retrieved the result of the asynchronous operation .</returns>
        public IAsyncResult BeginWorkItem<T1, T2>(Action<T1, T2> method, T1 arg1, T2 arg2, AsyncCallback callback, object state)
        {
            return BeginWorkItem(new DelegateInvocation<T1, T2>(method, arg1, arg2), callback, state);
        }

        /// <summary>
        /// Requests the worker thread to invoke a work item. The system will use an IAsyncResult object
        /// to execute the method on the worker thread.
        /// </summary>
        /// <typeparam name="T1">First work item argument type.</typeparam>
        /// <typeparam name="T2">Second work item argument type.</typeparam>
        /// <typeparam name="T3">Third work item argument type.</typeparam>
        /// <param name="method">A delegate specifying the work item.</param>
        /// <param name="arg1">First work item argument.</param>
        /// <param name="arg2">Second work item argument.</param>
        /// <param name="arg3">Third work item argument.</param>
        /// <param name="callback">Callback method invoked when the operation completes.</param>
        /// <param name="state">State permitting to preserve the object across the operation.</param>
        /// <returns>An IAsyncResult object that can be used to retrieved the result of the asynchronous operation .</returns>
        public IAsyncResult BeginWorkItem<T1, T2, T3>(Action<T1, T2, T3> method, T1 arg1, T2 arg2, T3 arg3, AsyncCallback callback, object state)
        {
            return BeginWorkItem(new DelegateInvocation<T1, T2, T3>(method, arg1, arg2, arg3), callback, state);
        }

        /// <summary>
        /// Requests the worker thread to invoke a work item. The system will use an IAsyncResult object
        /// to execute the method on the worker thread.
        /// </summary>
        /// <typeparam name="T1">First work item argument type.</typeparam>
        /// <typeparam name="T2">Second work item argument type.</typeparam>
        /// <typeparam name="T3">Third work item argument type.</typeparam>
        /// <typeparam name="T4">Fourth work item argument type.</typeparam>
        /// <param name="method">A delegate specifying the work item.</param>
        /// <param name="arg1">First work item argument.</param>
        /// <param name="arg2">Second work item argument.</param>
        /// <param name="arg3">Third work item argument.</param>
        /// <param name="arg4">Fourth work item argument.</param>
        /// <param name="callback">Callback method invoked when the operation completes.</param>
        /// <param name="state">State permitting to preserve the object across the operation.</param>
        /// <returns>An IAsyncResult object that can be used to retrieved the result of the asynchronous operation .</returns>
        public IAsyncResult BeginWorkItem<T1, T2, T3, T4>(Action<T1, T2, T3, T4> method, T1 arg1, T2 arg2, T3 arg3, T4 arg4, AsyncCallback callback, object state)
        {
            return BeginWorkItem(new DelegateInvocation<T1, T2, T3, T4>(method, arg1, arg2, arg3, arg4), callback, state);
        }

        /// <summary>
        /// Requests the worker thread to invoke a work item. The system will use an IAsyncResult object
        /// to execute the method on the worker thread.
        /// </summary>
        /// <typeparam name="T">Work item argument type.</typeparam>
        /// <typeparam name="TResult">Type of result of the work item.</typeparam>
        /// <param name="method">A delegate specifying the work item.</param>
        /// <param name="arg">Work item argument.</param>
        /// <param name="callback">Callback method invoked when the operation completes.</param>
        /// <param name="state">State permitting to preserve the object across the operation.</param>
        /// <returns>An IAsyncResult object that can be used to retrieved the result of the asynchronous operation .</returns>
        public IAsyncResult BeginWorkItem<T, TResult>(Func<T, TResult> method, T arg, AsyncCallback callback, object state)
        {
            // Like the other function overloads, the argument is bound into the invocation now and
            // the return value is delivered through the typed async result.
            return BeginWorkItem<TResult>(new FunctionInvocation<T, TResult>(method, arg), callback, state);
        }

        /// <summary>
        /// Requests the worker thread to invoke a work item. The system will use an IAsyncResult object
        /// to execute the method on the worker thread.
        /// </summary>
        /// <typeparam name="T1">First work item argument type.</typeparam>
        /// <typeparam name="T2">Second work item argument type.</typeparam>
        /// <typeparam name="T3">Third work item argument type.</typeparam>
        /// <typeparam name="T4">Fourth work item argument type.</typeparam>
        /// <typeparam name="TResult">Type of result of the work item.</typeparam>
        /// <param name="method">A delegate specifying the work item.</param>
        /// <param name="arg1">First work item argument.</param>
        /// <param name="arg2">Second work item argument.</param>
        /// <param name="arg3">Third work item argument.</param>
        /// <param name="arg4">Fourth work item argument.</param>
        /// <param name="callback">Callback method invoked when the operation completes.</param>
        /// <param name="state">State permitting to preserve the object across the operation.</param>
        /// <returns>An IAsyncResult object that can be used to retrieved the result of the asynchronous operation .</returns>
        public IAsyncResult BeginWorkItem<T1, T2, T3, T4, TResult>(Func<T1, T2, T3, T4, TResult> method, T1 arg1, T2 arg2, T3 arg3, T4 arg4, AsyncCallback callback, object state)
        {
            return BeginWorkItem<TResult>(new FunctionInvocation<T1, T2, T3, T4, TResult>(method, arg1, arg2, arg3, arg4), callback, state);
        }

        /// <summary>
        /// Requests the worker thread to invoke a work item. The system will use an IAsyncResult object
        /// to execute the method on the worker thread.
        /// </summary>
        /// <typeparam name="T1">First work item argument type.</typeparam>
        /// <typeparam name="T2">Second work item argument type.</typeparam>
        /// <typeparam name="T3">Third work item argument type.</typeparam>
        /// <typeparam name="TResult">Type of result of the work item.</typeparam>
        /// <param name="method">A delegate specifying the work item.</param>
        /// <param name="arg1">First work item argument.</param>
        /// <param name="arg2">Second work item argument.</param>
        /// <param name="arg3">Third work item argument.</param>
        /// <param name="callback">Callback method invoked when the operation completes.</param>
        /// <param name="state">State permitting to preserve the object across the operation.</param>
        /// <returns>An IAsyncResult object that can be used to retrieved the result of the asynchronous operation .</returns>
        public IAsyncResult BeginWorkItem<T1, T2, T3, TResult>(Func<T1, T2, T3, TResult> method, T1 arg1, T2 arg2, T3 arg3, AsyncCallback callback, object state)
        {
            return BeginWorkItem<TResult>(new FunctionInvocation<T1, T2, T3, TResult>(method, arg1, arg2, arg3), callback, state);
        }

        /// <summary>
        /// Requests the worker thread to invoke a work item. The system will use an IAsyncResult object
        /// to execute the method on the worker thread.
        /// </summary>
        /// <typeparam name="T1">First work item argument type.</typeparam>
        /// <typeparam name="T2">Second work item argument type.</typeparam>
        /// <typeparam name="TResult">Type of result of the work item.</typeparam>
        /// <param name="method">A delegate specifying the work item.</param>
        /// <param name="arg1">First work item argument.</param>
        /// <param name="arg2">Second work item argument.</param>
        /// <param name="callback">Callback method invoked when the operation completes.</param>
        /// <param name="state">State permitting to preserve the object across the operation.</param>
        /// <returns>An IAsyncResult object that can be used to retrieved the result of the asynchronous operation .</returns>
        public IAsyncResult BeginWorkItem<T1, T2, TResult>(Func<T1, T2, TResult> method, T1 arg1, T2 arg2, AsyncCallback callback, object state)
        {
            return BeginWorkItem<TResult>(new FunctionInvocation<T1, T2, TResult>(method, arg1, arg2), callback, state);
        }

        /// <summary>
        /// Clears the queue of the work item. No further work items will be processed after
        /// this method returns.
        /// </summary>
        /// <remarks>
        /// Note that is current work item is unable to check for thread interruption, the system
        /// will wait until it finishes before it process a new delegate. 
        /// </remarks>
        public void ClearWorkItems()
        {
            // Only items still waiting in the ring buffer are removed. Items the worker has
            // already read into its batch still run, as does the item currently running, which is
            // what the remarks above refer to.
            lock (m_workerThreadState.QueueLock)
            {
                m_workerThreadState.DelegateQueue.Clear();
            }
        }

        /// <summary>
        /// Checks whether a method has been invoked on the worker thread. If the method
        /// has not been invoked yet, it will wait until it has.
        /// </summary>
        /// <param name="asyncResult">Async result object returned by BeginWorkItem.</param>
        public void EndWorkItem(IAsyncResult asyncResult)
        {
            // The cast throws InvalidCastException for an IAsyncResult that was not created by
            // these Begin methods.
            var ar = (AsyncResult)asyncResult;
            ar.EndInvoke();
        }

        /// <summary>
        /// Checks whether a method has been invoked on the worker thread. If the method
        /// has not beem invoked yet, it will wait until it has.
        /// </summary>
        /// <typeparam name="TResult">Type of the method result.</typeparam>
        /// <param name="asyncResult">Async result object returned by BeginWorkItem.</param>
        /// <returns>Return value of the invoked method.</returns>
        public TResult EndWorkItem<TResult>(IAsyncResult asyncResult)
        {
            // The type argument must match the TResult of the Begin call that produced the result;
            // a result from a void overload, or from a different TResult, fails this cast.
            var ar = (AsyncResult<TResult>)asyncResult;
            return ar.EndInvoke();
        }

        /// <summary>
        /// This method can be used to queue a final delegate that will be the last task 
        /// processed on the worker thread. No other delegates can queue on the worker thread.
        /// </summary>
        /// <remarks>
        /// This method cannot called directly before the worker thread exits. To perform a sequential test
        /// and thread termination call the <see cref="WorkerThread.Dispose()"/> method.
        /// </remarks>
        /// <param name="finalMethod">Delegate to invoke on the worker thread.</param>
        public void QueueFinalWorkItem(Action finalMethod)
        {
            // Checked before taking the lock; the state object is still present at this point
            // because it is set to null only at the end of disposal.
            if (Disposed)
            {
                throw new ObjectDisposedException(DefaultThreadName);
            }

            // The check, the queueing and the closing all happen under one hold of QueueLock, so
            // no other item can slip in between the final item and the closing of the queue.
            // QueueWorkItem takes the same lock again, which Monitor allows on the owning thread.
            lock (m_workerThreadState.QueueLock)
            {
                // Either test failing throws. For example, if two threads call this at once, the
                // first queues its item and sets AcceptWorkItem false, and the second then finds
                // it false and throws. The loop keeps running after the final item executes; only
                // Dispose or collection of the owner ends it.
                if (!m_workerThreadState.AcceptWorkItem || !QueueWorkItem(finalMethod))
                {
                    throw new InvalidOperationException(string.Format("Final work item was already queued on worker thread {0}", ThreadName));
                }

                m_workerThreadState.AcceptWorkItem = false;
            }
        }

        /// <summary>
        /// Queues a work item to be invoked on the worker thread.
        /// </summary>
        /// <param name="method">A delegate specifying the work item.</param>
        /// <returns>Returns true if the work item was successfully queued, false otherwise</returns>
        public bool QueueWorkItem(Action method)
        {
            // Returns false instead of throwing once a final item has closed the queue; after
            // disposal it throws ObjectDisposedException instead.
            return QueueWorkItem(new DelegateInvocation(method));
        }

        /// <summary>
        /// Queues a work item to be invoked on the worker thread.
        /// </summary>
        /// <typeparam name="T">Work item argument type.</typeparam>
        /// <param name="method">A delegate specifying the work item.</param>
        /// <param name="arg">Work item argument.</param>
        /// <returns>Returns true if the work item was successfully queued, false otherwise</returns>
        [SuppressMessage("Microsoft.Design", "CA1007:UseGenericsWhereAppropriate", Justification = "Parameters are used to define the type of the work item to pass to QueueWorkItem.")]
        public bool QueueWorkItem<T>(Action<T> method, T arg)
        {
            return QueueWorkItem(new DelegateInvocation<T>(method, arg));
        }

        /// <summary>
        /// Queues a work item to be invoked on the worker thread.
        /// </summary>
        /// <typeparam name="T1">First work item argument type.</typeparam>
        /// <typeparam name="T2">Second work item argument type.</typeparam>
        /// <param name="method">A delegate specifying the work item.</param>
        /// <param name="arg1">First work item argument.</param>
        /// <param name="arg2">Second work item argument.</param>
        /// <returns>Returns true if the work item was successfully queued, false otherwise</returns>
        public bool QueueWorkItem<T1, T2>(Action<T1, T2> method, T1 arg1, T2 arg2)
        {
            return QueueWorkItem(new DelegateInvocation<T1, T2>(method, arg1, arg2));
        }

        /// <summary>
        /// Queues a work item to be invoked on the worker thread.
        /// </summary>
        /// <typeparam name="T1">First work item argument type.</typeparam>
        /// <typeparam name="T2">Second work item argument type.</typeparam>
        /// <typeparam name="T3">Third work item argument type.</typeparam>
        /// <param name="method">A delegate specifying the work item.</param>
        /// <param name="arg1">First work item argument.</param>
        /// <param name="arg2">Second work item argument.</param>
        /// <param name="arg3">Third work item argument.</param>
        /// <returns>Returns true if the work item was successfully queued, false otherwise</returns>
        public bool QueueWorkItem<T1, T2, T3>(Action<T1, T2, T3> method, T1 arg1, T2 arg2, T3 arg3)
        {
            return QueueWorkItem(new DelegateInvocation<T1, T2, T3>(method, arg1, arg2, arg3));
        }

        /// <summary>
        /// Queues a work item to be invoked on the worker thread.
        /// </summary>
        /// <typeparam name="T1">First work item argument type.</typeparam>
        /// <typeparam name="T2">Second work item argument type.</typeparam>
        /// <typeparam name="T3">Third work item argument type.</typeparam>
        /// <typeparam name="T4">Fourth work item argument type.</typeparam>
        /// <param name="method">A delegate specifying the work item.</param>
        /// <param name="arg1">First work item argument.</param>
        /// <param name="arg2">Second work item argument.</param>
        /// <param name="arg3">Third work item argument.</param>
        /// <param name="arg4">Fourth work item argument.</param>
        /// <returns>Returns true if the work item was successfully queued, false otherwise</returns>
        public bool QueueWorkItem<T1, T2, T3, T4>(Action<T1, T2, T3, T4> method, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            return QueueWorkItem(new DelegateInvocation<T1, T2, T3, T4>(method, arg1, arg2, arg3, arg4));
        }

        /// <summary>
        /// Starts the worker thread.
        /// </summary>
        public void Start()
        {
            // Dispose marks the instance before it clears IsRunning, so this check also prevents
            // restarting a worker that has been stopped.
            if (Disposed)
            {
                throw new ObjectDisposedException(DefaultThreadName);
            }

            // LockRunning makes the running check and the thread creation one step, so two
            // concurrent Start calls cannot create two threads; the second one throws.
            lock (m_workerThreadState.LockRunning)
            {
                if (m_workerThreadState.IsRunning)
                {
                    throw new InvalidOperationException("The worker thread is already started");
                }

                m_workerThreadState.IsRunning = true;

                // InvokerThread is static and receives only the state object, so the thread holds
                // no strong reference to this instance; the state's weak reference lets the owner
                // be collected, and the loop then ends.
                m_thread = new Thread(InvokerThread);
                m_thread.Name = ThreadName;
                m_thread.Priority = ThreadPriority;
                // A background thread does not keep the process alive once all foreground threads
                // have finished.
                m_thread.IsBackground = true;
                m_thread.Start(m_workerThreadState);
            }
        }

        /// <summary>
        /// Raises the <see cref="UnhandledException"/> event.
        /// </summary>
        /// <param name="e">Argument of the event.</param>
        protected void RaiseException(ExceptionEventArgs e)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // null check and the call cannot lead to invoking null.
            var handler = UnhandledException;
            if (handler != null)
            {
                handler(this, e);
            }
            else
            {
                // When an UnhandledException event is not handled, we invoke the default
                // unhandled exception behavior.
                Lantedor.UnhandledException.OnUnhandledException(e.Exception);
            }
        }

        /// <summary>
        /// Thread body. It loops, waiting for items and running them in batches until the owner is
        /// stopped or collected, then marks the exit and signals the event that DisposeCallflow
        /// waits on, also when the loop fails. The event is left open, so a begun wait stays valid.
        /// </summary>
        private static void InvokerThread(object state)
        {
#pragma warning disable CA1806 // Do not ignore method results. The result of the session is stored somewhere, is not leaked.
            var workerThreadState = (WorkerThreadState)state;
            try
            {
                // Loop while the worker thread is alive and running
                using (ThreadDiagnostic.CreateSession())
                {
                    // IsWorkerThreadAlive turns false once the WorkerThread object has been
                    // garbage collected, so an instance dropped without Dispose still lets its
                    // thread finish within one wait timeout.
                    while (workerThreadState.IsWorkerThreadAlive && workerThreadState.IsRunning)
                    {
                        // Wait until queue count is greater than 0 or the worker thread is no more running.
                        lock (workerThreadState.QueueLock)
                        {
                            // The count is checked under the same lock that QueueWorkItem writes
                            // and pulses under, so an item queued before this check is seen here,
                            // and one queued after it wakes the Wait. A pulse sent before this
                            // thread starts waiting is not remembered, so the timeout also bounds
                            // how long a stop request can go unseen.
                            if (workerThreadState.QueueCount == 0)
                            {
                                // Don't wait infinite, instead use a timeout of 3 seconds, and loop to reevaluate the condition.
                                // This to prevent not having a chance o refresh thread state.
                                Monitor.Wait(workerThreadState.QueueLock, 3000);
                            }
                        }

                        // This runs even when the wait timed out or was woken by Dispose;
                        // RunDelegate then finds nothing to take, or sees IsRunning false, and
                        // does nothing.
                        RunDelegate(workerThreadState);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from individual items are caught in RunDelegate, so this sees only
                // failures of the loop itself, such as one from the diagnostic session. The report
                // goes through the weak reference and is dropped if the owner is gone.
                workerThreadState.RaiseException(new ExceptionEventArgs(ex));
                return;
            }
            finally
            {
                // Release the event so that any waiting caller is released.
                lock (workerThreadState.ThreadExitLock)
                {
                    // Setting the flag while holding ThreadExitLock pairs with the check in
                    // DisposeCallflow, which reads it under the same lock.
                    workerThreadState.ThreadExited = true;
                    workerThreadState.ThreadExitEvent.Set();
                }
            }
#pragma warning restore CA1806 // Do not ignore method results. The result of the session is stored somewhere, is not leaked.
        }

        /// <summary>
        /// Takes up to one batch of items while holding the lock, then runs them with the lock
        /// released, so callers can keep queueing while items execute.
        /// </summary>
        private static void RunDelegate(WorkerThreadState workerThreadState)
        {
            int count = 0;
            var batch = workerThreadState.Batch;
            lock (workerThreadState.QueueLock)
            {
                if (workerThreadState.IsRunning)
                {
                    if (workerThreadState.QueueCount > 0)
                    {
                        // Example: with a batch length of 100 and 250 items waiting, count is
                        // Math.Min(100, 250) = 100; later passes take 100 and then 50, without
                        // waiting, because the queue is not empty.
                        count = Math.Min(batch.Length, workerThreadState.QueueCount);
                        workerThreadState.DelegateQueue.Read(batch, 0, count);
                    }
                }
            }

            // Checked again after the lock is released: if Dispose stopped the worker, or the
            // owner was collected in the meantime, the items read into this batch are not run.
            if (workerThreadState.IsWorkerThreadAlive && workerThreadState.IsRunning)
            {
                for (int i = 0; i < count; ++i)
                {
                    IDelegateInvocation invocation = batch[i];
                    // Clearing the slot before invoking means the shared batch array does not keep
                    // a finished item, or whatever it captures, alive until the slot is reused.
                    batch[i] = null;
                    try
                    {
                        invocation.Invoke();
                    }
                    catch (Exception ex)
                    {
                        // A failing item is reported, and the rest of the batch still runs.
                        workerThreadState.RaiseException(new ExceptionEventArgs(ex));
                    }
                }
            }
            else
            {
                // We didn't process all the items, so be careful to GC whatever was in queue.
                if (count > 0)
                {
                    // Items that were read but not run are dropped here; clearing their slots
                    // releases the references the batch array still holds.
                    Array.Clear(batch, 0, count);
                }
            }
        }

        /// <summary>
        /// Wraps a void invocation so that its outcome completes an AsyncResult on the worker, with
        /// a null exception meaning success; all void Begin overloads end here.
        /// </summary>
        private IAsyncResult BeginWorkItem(IDelegateInvocation method, AsyncCallback callback, object state)
        {
            var asyncResult = new AsyncResult(callback, state);

            Action action = () =>
            {
                Exception exToCatch = null;
                try
                {
                    method.Invoke();
                }
                catch (Exception ex)
                {
                    exToCatch = ex;
                }
                asyncResult.Complete(exToCatch);
            };

            // False means a final item has closed the queue. The result is then completed with an
            // exception at once, so the returned object is already finished; a disposed worker
            // instead throws ObjectDisposedException from QueueWorkItem, and that exception is not
            // caught here.
            var success = QueueWorkItem(action);
            if (!success)
            {
                asyncResult.Complete(new InvalidOperationException("Queueing a work item on a finalized worker thread."));
            }

            return asyncResult;
        }

        /// <summary>
        /// Function variant of the wrapper above: the result stays default(TResult) and is
        /// delivered only when the invocation returns without throwing.
        /// </summary>
        private IAsyncResult BeginWorkItem<TResult>(IFunctionInvocation<TResult> method, AsyncCallback callback, object state)
        {
            var asyncResult = new AsyncResult<TResult>(callback, state);

            Action action = () =>
            {
                TResult result = default(TResult);
                Exception exToCatch = null;
                try
                {
                    result = method.Invoke();
                }
                catch (Exception ex)
                {
                    exToCatch = ex;
                }
                // The cast routes the exception to AsyncResult's exception completion rather than
                // Complete(TResult), so the failure is recorded as a failure and not as a value,
                // even when TResult is Exception or object.
                if (exToCatch != null)
                {
                    ((AsyncResult)asyncResult).Complete(exToCatch);
                }
                else
                {
                    asyncResult.Complete(result);
                }
            };

            var success = QueueWorkItem(action);
            // Same closed-queue handling as the void wrapper: the typed result is completed with
            // an exception through the base class, before it is returned.
            if (!success)
            {
                ((AsyncResult)asyncResult).Complete(new InvalidOperationException("Queueing a work item on a finalized worker thread."));
            }

            return asyncResult;
        }

        /// <summary>
        /// Every public queueing path ends here. The disposal check comes first, and queueing
        /// depends only on AcceptWorkItem, so items queued before Start are held until the thread
        /// runs.
        /// </summary>
        private bool QueueWorkItem(IDelegateInvocation invocation)
        {
            bool result = false;
            if (Disposed)
            {
                throw new ObjectDisposedException(DefaultThreadName);
            }

            // The write and the Pulse happen under QueueLock, matching the worker's count check
            // and Wait under the same lock.
            lock (m_workerThreadState.QueueLock)
            {
                if (m_workerThreadState.AcceptWorkItem)
                {
                    m_workerThreadState.DelegateQueue.Write(invocation);
                    result = true;
                    // The worker is the only thread that waits on QueueLock, so a single Pulse is
                    // enough to wake it.
                    Monitor.Pulse(m_workerThreadState.QueueLock);
                }
            }

            return result;
        }

        /// <summary>
        /// State shared between callers and the worker thread. It outlives neither: the owner drops
        /// it after disposal, and the thread ends when the owner is gone.
        /// </summary>
        private class WorkerThreadState
        {
            // Defines locks for threadsafe operations.
            public readonly object QueueLock = new object();
            /// <summary>
            /// Taken only by Start, to make checking and setting IsRunning and creating the thread
            /// one step.
            /// </summary>
            public readonly object LockRunning = new object();
            /// <summary>
            /// Signalled by the worker as the last step of its loop and waited on by
            /// DisposeCallflow; the worker leaves it open, so a wait already begun stays valid.
            /// </summary>
            public readonly ManualResetEvent ThreadExitEvent = new ManualResetEvent(false);
            public object ThreadExitLock = new object();

            /// <summary>
            /// Read and written only while holding ThreadExitLock.
            /// </summary>
            public bool ThreadExited;

            // Defines data structure used for inner thread processing.
            public readonly Lantedor.Collections.RingBuffer<IDelegateInvocation> DelegateQueue;
            /// <summary>
            /// Reused on every pass; its length is the most items one pass can take from the queue.
            /// </summary>
            public readonly IDelegateInvocation[] Batch;

            /// <summary>
            /// Weak, so that the running thread does not keep its owner alive; when the owner is
            /// collected, the loop sees IsWorkerThreadAlive false and exits.
            /// </summary>
            private readonly WeakReference m_workerThread;

            public WorkerThreadState(WorkerThread workerThread, int batchSize)
            {
                m_workerThread = new WeakReference(workerThread);
                DelegateQueue = new Lantedor.Collections.RingBuffer<IDelegateInvocation>(32);
                // The batch length comes from the constructor's queueBatchSize and is not derived
                // from the ring buffer's constructor argument.
                Batch = new IDelegateInvocation[batchSize];
                // Work is accepted from construction on, before any thread is started.
                AcceptWorkItem = true;
            }

            /// <summary>
            /// Set false by a final item or by disposal; it is read under QueueLock whenever an
            /// item is queued.
            /// </summary>
            public bool AcceptWorkItem { get; set; }
            public bool IsWorkerThreadAlive { get { return m_workerThread.IsAlive; } }

            /// <summary>
            /// Volatile because the worker reads it outside any lock while other threads write it
            /// during Start and disposal.
            /// </summary>
            public volatile bool IsRunning;

            public int QueueCount
            {
                get
                {
                    // Callers such as RunDelegate and InvokerThread already hold QueueLock when
                    // they read this; Monitor locks are re-entrant, so this nested lock does not
                    // block.
                    lock (QueueLock)
                    {
                        return DelegateQueue.Size;
                    }
                }
            }

            public void RaiseException(ExceptionEventArgs e)
            {
                // The target is null once the owner has been collected; the exception is then
                // dropped rather than raised.
                var workerThread = (WorkerThread)m_workerThread.Target;
                if (workerThread != null)
                {
                    workerThread.RaiseException(e);
                }
            }
        }
    }
}
