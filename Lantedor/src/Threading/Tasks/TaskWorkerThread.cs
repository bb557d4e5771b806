/*
 * Runs queued work on one dedicated background thread. QueueAction, ExecuteAsync, TeardownAsync
 * and awaiting the worker each wrap work in a PendingTask and Push it into a ring buffer under
 * m_lock, pulsing the monitor. Run loops over ExecuteNextBatch, which waits on that lock until
 * work exists, reads up to batchSize items into the reused m_batch array and runs them outside the
 * lock. m_state moves from new to alive in Start and to torn down in Stop; from then on, pushed
 * and still-queued items are disposed instead of run, which cancels their tasks or calls their
 * dispatch-failed handlers. An item's exception fails that item and is raised through
 * ExceptionOccured on the thread pool.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.Collections;
using Lantedor.Diagnostics.Logging;

namespace Lantedor.Threading.Tasks
{
    /// <summary>
    /// A single thread pulling queued tasks from a batch queue.
    /// </summary>
    public sealed class TaskWorkerThread : ILogicalWorkerThread, IThreadSwitchAwaiter, IDisposable
    {
        /// <summary>
        /// Creates a <see cref="TaskWorkerThread"/> that will not need to be stopped and that will process its workitems
        /// at normal priority.
        /// </summary>
        public TaskWorkerThread()
            : this("TaskWorkerThread")
        {
        }

        /// <summary>
        /// Creates a <see cref="TaskWorkerThread"/>.
        /// </summary>
        /// <param name="threadName">The name of the thread.</param>
        /// <param name="threadPriority">Thread priority of the worker.</param>
        /// <param name="startThread">Start thread.</param>
        /// <param name="batchSize">Batch size (must be at least 2)</param>
        /// <param name="stackSize">The maximum thread stack size. </param>
        public TaskWorkerThread(string threadName, ThreadPriority threadPriority = ThreadPriority.Normal, bool startThread = true, int batchSize = 100, int? stackSize = null)
        {
            Name = threadName;

            m_state = StateNew;
            m_logger = GlobalLogManager.CreateInstanceLogger(this, threadName);
            // A maxStackSize of 0 makes the Thread use its default stack size, and IsBackground
            // keeps a running worker from holding the process open.
            m_thread = new Thread(Run, stackSize ?? 0)
            {
                Name = threadName,
                Priority = threadPriority,
                IsBackground = true
            };
            // Holds items between Push and the worker's next batch read; every access goes through
            // m_lock.
            m_pendingTasks = new RingBuffer<PendingTask>(32);
            // Allocated once and reused for every batch, so its length caps how many items one
            // pass takes from the queue.
            m_batch = new PendingTask[batchSize];
            m_lock = new object();

            // With startThread false the caller must call Start; until then Push still queues
            // items, since it only refuses them after teardown.
            if (startThread)
            {
                Start();
            }
        }

        /// <summary>
        /// The exception event that fire when exception occurs in the tasks execution.
        /// </summary>
        public event EventHandler<TaskWorkerThreadExceptionEventArgs> ExceptionOccured;

        /// <summary>
        /// Start the worker.
        /// </summary>
        public void Start()
        {
            // CompareExchange lets exactly one caller move the state from new to alive, so
            // repeated or concurrent Start calls, or a Start after Stop, do not start the thread.
            if (Interlocked.CompareExchange(ref m_state, StateAlive, StateNew) != StateNew)
                return;

            m_thread.Start();
        }

        public void CreateSynchronizationContext()
        {
            // The action runs on the worker, so SetSynchronizationContext installs the context for
            // that thread and later awaits inside work items post back to this worker; if the
            // worker is already torn down, the item is disposed and nothing is installed.
            this.QueueAction(workerThread => SynchronizationContext.SetSynchronizationContext(new TaskWorkerThreadContext(workerThread)), this);
        }

        /// <summary>
        /// Gets and awaiter.
        /// </summary>       
        public TaskWorkerThreadAwaiter GetAwaiter()
        {
            // A fresh awaiter per call; awaiting it finishes at once when already on the worker,
            // otherwise the continuation is queued as an AwaiterPendingTask.
            return new TaskWorkerThreadAwaiter(this);
        }

        /// <summary>
        /// Gets an awaiter.
        /// </summary>
        IThreadSwitchAwaitable IThreadSwitchAwaiter.GetAwaiter()
        {
            return GetAwaiter();
        }

        /// <summary>
        /// Switch to the thread for synchronization purposes.
        /// </summary>       
        IThreadSwitchAwaiter ILogicalWorkerThread.SwitchToThread()
        {
            // The worker is its own awaitable, so switching threads means awaiting the returned
            // instance.
            return this;
        }

        /// <summary>
        /// Queues an action.
        /// </summary>           
        public void QueueAction(Action action, Action dispatchFailedHandler = null)
        {
            // Produces no task: an exception from action reaches only ExceptionOccured, and
            // dispatchFailedHandler runs only when the item is disposed without having started, as
            // after teardown.
            Push(new QueueActionPendingTask(action, dispatchFailedHandler));
        }

        /// <summary>
        /// Queues an action with the specified state.
        /// </summary>            
        public void QueueAction<TState>(Action<TState> action, TState state, Action<TState> dispatchFailedHandler = null)
        {
            Push(new QueueActionPendingTask<TState>(action, state, dispatchFailedHandler));
        }

        /// <summary>
        /// Executes an action.
        /// </summary>        
        public Task ExecuteAsync(Action action)
        {
            // The returned task completes after the action runs, faults with its exception through
            // Fail, or is canceled when the item is disposed because the worker was torn down
            // first.
            var task = new ActionPendingTask(action);
            Push(task);
            return task.Task;
        }

        /// <summary>
        /// Executes an action with the specified state.
        /// </summary>       
        public Task ExecuteAsync<TState>(Action<TState> action, TState state)
        {
            var task = new ActionPendingTask<TState>(action, state);
            Push(task);
            return task.Task;
        }

        /// <summary>
        /// Executes a function.
        /// </summary>        
        public Task<TResult> ExecuteAsync<TResult>(Func<TResult> func)
        {
            // Same completion rules as the action overloads, with the function's return value as
            // the task result.
            var task = new FuncPendingTask<TResult>(func);
            Push(task);
            return task.Task;
        }

        /// <summary>
        /// Executes a function with the specified state..
        /// </summary>
        public Task<TResult> ExecuteAsync<TState, TResult>(Func<TState, TResult> func, TState state)
        {
            var task = new FuncPendingTask<TState, TResult>(func, state);
            Push(task);
            return task.Task;
        }

        /// <summary>
        /// Execute task teardown.
        /// </summary>
        /// <returns>Task.</returns>
        public Task TeardownAsync()
        {
            return TeardownAsync(null);
        }

        /// <summary>
        /// Execute task teardown.
        /// </summary>        
        public Task TeardownAsync(Action action)
        {
            // Wrapped as a normal item, so every item pushed before it runs first; Stop is reached
            // only if action returns normally, otherwise the returned task faults through Fail and
            // the worker keeps running.
            var pendingTask = new ActionPendingTask(() =>
            {
                action?.Invoke();
                // Stop runs on the worker mid-batch; the batch loop sees the torn-down state
                // before the next item, and this task completes successfully once the lambda
                // returns.
                this.Stop();
            });

            // If the worker is already torn down, Push disposes this item and the returned task is
            // canceled.
            Push(pendingTask);
            return pendingTask.Task;
        }

        /// <summary>
        /// Gets the current worker.
        /// </summary>        
        public static TaskWorkerThread CurrentWorker
        {
            // Null on any thread that is not running a TaskWorkerThread.
            get { return t_currentWorker; }
        }

        public string Name { get; private set; }

        /// <summary>
        /// Gets whether the current thread is this worker thread.
        /// </summary>       
        public bool IsCurrentThread
        {
            // t_currentWorker is set only by Run on the worker thread, so this is true only there.
            get { return CurrentWorker == this; }
        }

        #region internal

        /// <summary>
        /// Each thread has its own copy; Run sets it once for the worker thread and nothing clears
        /// it.
        /// </summary>
        [ThreadStatic]
        private static TaskWorkerThread t_currentWorker;

        private readonly Thread m_thread;
        private readonly Lantedor.Diagnostics.Logging.ILogger m_logger;
        private readonly RingBuffer<PendingTask> m_pendingTasks;
        private readonly PendingTask[] m_batch;

        /// <summary>
        /// Guards m_pendingTasks and the move to the torn-down state, and is the monitor Push and
        /// Stop pulse to wake the worker waiting in ExecuteNextBatch.
        /// </summary>
        private readonly object m_lock;

        // thread state
        const int StateNew = 0;
        const int StateAlive = 1;
        const int StateTearedDown = 2;
        /// <summary>
        /// Only moves forward: new to alive in Start, then to torn down in Stop. Read under m_lock
        /// or through IsTearedDown.
        /// </summary>
        private int m_state;

        /// <summary>
        /// Worker main. Executes waiting items until Stop is called.
        /// </summary>
        void Run()
        {
            // Set before any item runs, since IsCurrentThread and the awaiter's IsCompleted depend
            // on it.
            t_currentWorker = this;
            using (ThreadDiagnostic.CreateSession())
            {
                // Ends once Stop has run, because ExecuteNextBatch then returns immediately.
                while (!IsTearedDown)
                {
                    ExecuteNextBatch();
                }
            }
        }

        /// <summary>
        /// Pushes a pending item onto the queue.
        /// </summary>       
        void Push(PendingTask pendingTask)
        {
            var shouldDispose = false;
            lock (m_lock)
            {
                // Checked under the same lock Stop uses, so an item is either queued before Stop
                // drains the buffer and disposed there, or disposed here; none is stranded in the
                // buffer.
                if (m_state == StateTearedDown)
                {
                    shouldDispose = true;
                }
                else
                {
                    m_pendingTasks.Write(pendingTask);
                    // Wakes the worker if it is blocked in Monitor.Wait with an empty queue; only
                    // the worker waits on this lock.
                    Monitor.Pulse(m_lock);
                }
            }

            if (shouldDispose)
            {
                // Disposed outside the lock so cancellation continuations or the dispatch-failed
                // handler do not run while m_lock is held.
                pendingTask.Dispose();
            }
        }

        /// <summary>
        /// Extracts and executes the next work item from the queue.
        /// </summary>
        void ExecuteNextBatch()
        {
            int readCount;
            var batch = m_batch;

            lock (m_lock)
            {
                // Rechecked after every wake-up: a pulse from Stop makes this return, and one from
                // Push finds the new items.
                while (true)
                {
                    if (m_state == StateTearedDown)
                    {
                        return;
                    }

                    // Takes at most batch.Length items; with 100 slots and 250 queued, readCount
                    // is Math.Min(100, 250) = 100 and the rest wait for later passes.
                    readCount = Math.Min(batch.Length, m_pendingTasks.Size);
                    if (readCount > 0)
                    {
                        m_pendingTasks.Read(batch, 0, readCount);
                        break;
                    }

                    // Releases m_lock while waiting, so Push and Stop can take it.
                    Monitor.Wait(m_lock);
                }
            }

            var teardown = false;
            int taskIndex = 0;
            // Items run outside the lock so other threads can keep pushing during execution.
            while (taskIndex < readCount)
            {
                // Checked before each item so a Stop from a running item (TeardownAsync) or from
                // another thread (Dispose) keeps the rest of the batch from running.
                if (teardown || IsTearedDown)
                {
                    teardown = true;
                    break;
                }

                var task = batch[taskIndex];
                // Clears the slot so the reused array keeps no reference to a finished item.
                batch[taskIndex] = null;

                try
                {
                    task.Execute();
                }
                catch (Exception ex)
                {
                    // Fail routes the exception to the item's task or awaiter, and the loop goes
                    // on to the next item, so one failing item does not end the worker.
                    task.Fail(ex);
                    OnExceptionOccured(ex);
                }

                taskIndex++;
            }

            // We soft abort the current batch by disposing the tasks left in the batch and continuing.
            if (teardown)
            {
                // Leftover items are disposed off the worker, cancelling their tasks; after
                // teardown ExecuteNextBatch returns before touching m_batch, so the array is not
                // refilled while these slots are cleared.
                ActionInvoker.ThreadPool.Invoke(() =>
                {
                    for (var i = taskIndex; i < readCount; i++)
                    {
                        batch[i].Dispose();
                        batch[i] = null;
                    }
                });
            }
        }

        /// <summary>
        /// Notifies the <see cref="ExceptionOccured"/> event that a exception has occurred.
        /// </summary>       
        private void OnExceptionOccured(Exception ex)
        {
            // Raised on the thread pool so subscriber handlers neither run on nor block the
            // worker.
            ActionInvoker.ThreadPool.Invoke(() =>
            {
                ExceptionOccured.Raise(this, new TaskWorkerThreadExceptionEventArgs(this, ex));
            });
        }

        private void Stop()
        {
            PendingTask[] inboundTasks;

            lock (m_lock)
            {
                // Makes Stop idempotent, so calls from both TeardownAsync and Dispose act once.
                if (m_state == StateTearedDown)
                    return;

                m_state = StateTearedDown;
                // Drains everything still queued so it never runs; Push rejects anything later
                // under the same lock.
                inboundTasks = m_pendingTasks.ReadAll();
                // Wakes a worker blocked in ExecuteNextBatch so it sees the new state and Run
                // ends.
                Monitor.Pulse(m_lock);
            }

            // Disposal runs on the thread pool, cancelling tasks and calling dispatch-failed
            // handlers away from both the caller and the worker.
            ActionInvoker.ThreadPool.Invoke(() =>
            {
                foreach (var pendingTask in inboundTasks)
                {
                    pendingTask.Dispose();
                }
            });
        }

        public void Dispose()
        {
            // Returns without waiting for the worker thread to exit; an item already running
            // finishes, and the rest of its batch is disposed.
            Stop();
            m_logger.Dispose();
        }

        private bool IsTearedDown
        {
            // The volatile read lets the lock-free check in the batch loop see a Stop done on
            // another thread.
            get { return Volatile.Read(ref m_state) == StateTearedDown; }
        }

        #endregion

        #region Pendings Tasks

        /// <summary>
        /// Pending tasks.
        /// </summary>
        private abstract class PendingTask : IDisposable
        {
            /// <summary>
            /// Executes the task.
            /// </summary>
            public virtual void Execute()
            {

            }

            /// <summary>
            /// Fails the task with a given exception.
            /// </summary>
            public abstract void Fail(Exception ex);

            /// <summary>
            /// Disposes the task.
            /// </summary>            
            public abstract void Dispose();
        }

        /// <summary>
        /// Queued action pending.
        /// </summary>
        private class QueueActionPendingTask : PendingTask
        {
            private readonly Action m_action;

            private Action m_dispatchFailedHandler;

            public QueueActionPendingTask(Action action, Action dispatchFailedHandler)
            {
                m_action = action;
                m_dispatchFailedHandler = dispatchFailedHandler;
            }

            /// <summary>
            /// Because the handler is cleared before the action runs, a Dispose afterwards invokes
            /// nothing.
            /// </summary>
            public override void Execute()
            {
                // Prevent from failing twice on dispatch if exception.
                m_dispatchFailedHandler = null;
                m_action();
            }

            /// <summary>
            /// Left empty because a queued action has no task to fault, so its exceptions surface
            /// only through ExceptionOccured.
            /// </summary>
            public override void Fail(Exception ex)
            {
            }

            public override void Dispose()
            {
                // Exchange makes the handler run at most once, even with repeated or concurrent
                // Dispose calls.
                var dispatchFailedHandler = Interlocked.Exchange(ref m_dispatchFailedHandler, null);
                dispatchFailedHandler?.Invoke();
            }
        }

        /// <summary>
        /// Queued action with state pending.
        /// </summary>
        private class QueueActionPendingTask<TState> : PendingTask
        {
            private readonly Action<TState> m_action;
            private readonly TState m_state;

            private Action<TState> m_dispatchFailedHandler;

            /// <summary>
            /// Same rules as QueueActionPendingTask, with m_state passed to both the action and the
            /// dispatch-failed handler.
            /// </summary>
            public QueueActionPendingTask(Action<TState> action, TState state, Action<TState> dispatchFailedHandler)
            {
                m_action = action;
                m_state = state;
                m_dispatchFailedHandler = dispatchFailedHandler;
            }

            public override void Execute()
            {
                // Prevent from failing twice on dispatch.
                m_dispatchFailedHandler = null;
                m_action(m_state);
            }

            public override void Fail(Exception ex)
            {
            }

            public override void Dispose()
            {
                var dispatchFailedHandler = Interlocked.Exchange(ref m_dispatchFailedHandler, null);
                dispatchFailedHandler?.Invoke(m_state);
            }
        }

        /// <summary>
        /// Action pending.
        /// </summary>
        private class ActionPendingTask : PendingTask
        {
            private readonly Action m_action;
            private readonly TaskCompletionSource<object> m_completion;

            public Task Task
            {
                get { return m_completion.Task; }
            }

            public ActionPendingTask(Action action)
            {
                m_action = action;
                m_completion = new TaskCompletionSource<object>();
            }

            public override void Execute()
            {
                // A null action just completes the task; if the action throws, TrySetResult is
                // skipped and ExecuteNextBatch calls Fail instead.
                m_action?.Invoke();
                m_completion.TrySetResult(null);
            }

            public override void Fail(Exception ex)
            {
                m_completion.TrySetException(ex);
            }

            public override void Dispose()
            {
                // With the Try methods, whichever of result, exception or cancellation comes first
                // wins, so a disposal after completion changes nothing.
                m_completion.TrySetCanceled();
            }
        }

        /// <summary>
        /// Action with state pending.
        /// </summary>
        private class ActionPendingTask<TState> : PendingTask
        {
            private readonly Action<TState> m_action;
            private readonly TState m_state;

            private readonly TaskCompletionSource<object> m_completion;

            public Task Task
            {
                get { return m_completion.Task; }
            }

            public ActionPendingTask(Action<TState> action, TState state)
            {
                m_action = action;
                m_state = state;
                m_completion = new TaskCompletionSource<object>();
            }

            public override void Execute()
            {
                // Same completion rules as ActionPendingTask, passing m_state to the action.
                m_action?.Invoke(m_state);
                m_completion.TrySetResult(null);
            }

            public override void Fail(Exception ex)
            {
                m_completion.TrySetException(ex);
            }

            public override void Dispose()
            {
                m_completion.TrySetCanceled();
            }
        }

        /// <summary>
        /// Function pending.
        /// </summary>
        /// <typeparam name="TResult">Function result.</typeparam>
        private class FuncPendingTask<TResult> : PendingTask
        {
            private readonly Func<TResult> m_func;
            private readonly TaskCompletionSource<TResult> m_completion;

            public Task<TResult> Task
            {
                get { return m_completion.Task; }
            }

            public FuncPendingTask(Func<TResult> func)
            {
                m_func = func;
                m_completion = new TaskCompletionSource<TResult>();
            }

            public override void Execute()
            {
                // If m_func throws, no result is set and ExecuteNextBatch faults the task through
                // Fail.
                var result = m_func();
                m_completion.TrySetResult(result);
            }

            public override void Fail(Exception ex)
            {
                m_completion.TrySetException(ex);
            }

            public override void Dispose()
            {
                m_completion.TrySetCanceled();
            }
        }

        /// <summary>
        /// Function with state pending.
        /// </summary>
        /// <typeparam name="TResult">Function result</typeparam>
        private class FuncPendingTask<TState, TResult> : PendingTask
        {
            private readonly Func<TState, TResult> m_func;
            private readonly TState m_state;

            private readonly TaskCompletionSource<TResult> m_completion;

            public Task<TResult> Task
            {
                get { return m_completion.Task; }
            }

            public FuncPendingTask(Func<TState, TResult> func, TState state)
            {
                m_func = func;
                m_state = state;
                m_completion = new TaskCompletionSource<TResult>();
            }

            public override void Execute()
            {
                // Same as FuncPendingTask, with m_state passed to the function.
                var result = m_func(m_state);
                m_completion.TrySetResult(result);
            }

            public override void Fail(Exception ex)
            {
                m_completion.TrySetException(ex);
            }

            public override void Dispose()
            {
                m_completion.TrySetCanceled();
            }
        }

        /// <summary>
        /// Awaiter pending task.
        /// </summary>
        private class AwaiterPendingTask : PendingTask
        {
            private readonly TaskWorkerThreadAwaiter m_awaiter;

            public AwaiterPendingTask(TaskWorkerThreadAwaiter awaiter)
            {
                m_awaiter = awaiter;
            }

            public override void Execute()
            {
                // Runs the awaiter's continuation on the worker thread, which is how awaiting the
                // worker moves execution onto it.
                m_awaiter.SetCompleted();
            }

            public override void Fail(Exception ex)
            {
                // A failure still resumes the continuation, but marked canceled so GetResult
                // throws TaskCanceledException.
                m_awaiter.SetCanceled();
            }

            public override void Dispose()
            {
                // On teardown the continuation resumes on whichever thread disposes the item: the
                // pushing thread or the thread pool.
                m_awaiter.SetCanceled();
            }
        }

        #endregion

      
        /// <summary>
        /// The task worker thread awaiter.
        /// </summary>
        public class TaskWorkerThreadAwaiter : IThreadSwitchAwaitable, INotifyCompletion
        {
            public bool IsCompleted
            {
                // True when already on the worker, letting await continue synchronously without
                // queuing anything.
                get { return m_thread.IsCurrentThread; }
            }

            internal TaskWorkerThreadAwaiter(TaskWorkerThread thread)
            {
                m_thread = thread;
            }

            public TaskWorkerThreadAwaiter GetAwaiter()
            {
                return this;
            }

            public void OnCompleted(Action continuation)
            {
                // Stored before the push because the worker may run the item right away; if the
                // worker is torn down, Push disposes it at once and the continuation runs canceled
                // on this thread.
                m_continuation = continuation;
                m_thread.Push(new AwaiterPendingTask(this));
            }

            internal void SetCompleted()
            {
                InvokeContinuation();
            }

            internal void SetCanceled()
            {
                // Set before invoking so the resumed code sees it in GetResult.
                m_canceled = true;
                InvokeContinuation();
            }

            private void InvokeContinuation()
            {
                // Exchange ensures the continuation is invoked at most once.
                var continuation = Interlocked.Exchange(ref m_continuation, null);

                continuation?.Invoke();
            }

            public void GetResult()
            {
                if (m_canceled)
                {
                    // Surfaces a teardown or failure to the awaiting code; otherwise the await
                    // completes with no value.
                    throw new TaskCanceledException();
                }
            }

            private readonly TaskWorkerThread m_thread;
            private Action m_continuation;
            private bool m_canceled;
        }
    }
}
