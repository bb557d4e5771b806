namespace Lantedor.Concurrency
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;

    /// <summary>
    /// A continuation to a call flow.
    /// </summary>
    public class CallFlowReturn : ContinuationBase
    {
        /// <summary>
        /// Gets or sets the result as returned by the function.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Gets or sets the exception as thrown by the function.
        /// </summary>
        public Exception Exception
        {
            get
            {
                return base.CallbackException;
            }
            private set
            {
                base.CallbackException = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether there was an exception thrown during the execution of the underlying method.
        /// </summary>
        public bool HasException
        {
            get { return Exception != null; }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public new Exception CallbackException
        {
            get
            {
                return base.CallbackException;
            }
        }

        /// <summary>
        /// Creates a new instance of the <see cref="CallFlowReturn"/> class.
        /// </summary>
        public CallFlowReturn()
        {
        }

        /// <summary>
        /// Creates a new instance of the <see cref="CallFlowReturn"/> class.
        /// </summary>
        /// <param name="result">The value the function returned.</param>
        public CallFlowReturn(object result)
        {
            Result = result;
        }

        /// <summary>
        /// Creates a new succeeded callflow return
        /// </summary>
        /// <param name="result">The value the function returned.</param>
        public static CallFlowReturn FromResult(object result)
        {
            return new CallFlowReturn(result);
        }

        /// <summary>
        /// Creates a new exceptional callflow return
        /// </summary>
        /// <param name="ex">The exception the callflow failed with.</param>
        public static CallFlowReturn FromException(Exception ex)
        {
            return new CallFlowReturn()
            {
                Exception = ex
            };
        }

    }

    /// <summary>
    /// A continuation for any async call you need.
    /// Use this if you don't need to care about the async operation return value.
    /// In all other cases, you must use a custom continuation.
    /// </summary>
    public class AsyncContinuation : Continuation<IAsyncResult>
    {
        ///<inheritdoc />
        public AsyncContinuation()
            : base()
        {
        }

        ///<inheritdoc />
        public AsyncContinuation(Action<IAsyncResult> innerCallback)
            : base(innerCallback)
        {
        }
    }

    /// <summary>
    /// A continuation that will be resumed on a thread pool thread.
    /// </summary>
    public class ThreadPoolContinuation : Continuation
    {
        public ThreadPoolContinuation()
            : this(null, false)
        {
        }

        public ThreadPoolContinuation(Action callback)
            : this(callback, false)
        {
        }

        public ThreadPoolContinuation(Action callback, bool preventReentrancy)
            : base(callback)
        {
            PreventReentrancy = preventReentrancy;
            ThreadPool.QueueUserWorkItem(Callback);
        }

        public void Callback(object state)
        {
            Callback();
        }

        public static ThreadPoolContinuation Switch()
        {
            return new ThreadPoolContinuation(null, true);
        }
    }

    public class CustomThreadPoolContinuation : Continuation
    {
        public CustomThreadPoolContinuation(Lantedor.Threading.CustomThreadPool threadPool)
        {
            this.PreventReentrancy = true;
            threadPool.QueueWorkItem(this.Callback);
        }
    }

    public static class CustomThreadPoolContinuationExtensions
    {
        public static CustomThreadPoolContinuation Switch(this Lantedor.Threading.CustomThreadPool threadPool)
        {
            return new CustomThreadPoolContinuation(threadPool);
        }
    }

    /// <summary>
    /// A continuation that will be resumed on a dedicated thread.
    /// </summary>
    public class ThreadContinuation : Continuation
    {
        public ThreadContinuation()
            : this(null, false, "ContinuationThread")
        {
        }

        public ThreadContinuation(Action callback)
            : this(callback, false, "ContinuationThread")
        {
        }

        public ThreadContinuation(Action callback, bool preventReentrancy, string threadName)
            : base(callback)
        {
            PreventReentrancy = preventReentrancy;
            var newThread = new Thread(Callback);
            newThread.IsBackground = true;
            newThread.Name = threadName;
            newThread.Start();
        }

        public static ThreadContinuation Switch()
        {
            return new ThreadContinuation(null, true, "ContinuationThread");
        }

        public static ThreadContinuation Switch(string threadName)
        {
            return new ThreadContinuation(null, true, threadName);
        }
    }

    /// <summary>
    /// A continuation that will be resumed on a specific worker thread.
    /// </summary>
    public class WorkerThreadContinuation : Continuation
    {
        private WorkerThreadContinuation(Lantedor.Threading.WorkerThread workerThread)
        {
            if (workerThread.IsSameThread)
            {
                Callback();
            }
            else
            {
                PreventReentrancy = true;
                workerThread.QueueWorkItem(Callback);
            }
        }

        public static WorkerThreadContinuation Switch(Lantedor.Threading.WorkerThread workerThread)
        {
            return new WorkerThreadContinuation(workerThread);
        }
    }

    public class DispatcherContinuation : Continuation
    {
        DispatcherContinuation(System.Windows.Threading.Dispatcher dispatcher, System.Windows.Threading.DispatcherPriority priority)
        {
            if (dispatcher.CheckAccess())
            {
                Callback();
            }
            else
            {
                PreventReentrancy = true;
                dispatcher.BeginInvoke(new Action(Callback), priority);
            }
        }

        public static DispatcherContinuation Switch(System.Windows.Threading.Dispatcher dispatcher)
        {
            return new DispatcherContinuation(dispatcher, System.Windows.Threading.DispatcherPriority.Normal);
        }

        public static DispatcherContinuation Switch(System.Windows.Threading.Dispatcher dispatcher, System.Windows.Threading.DispatcherPriority priority)
        {
            return new DispatcherContinuation(dispatcher, priority);
        }
    }

    /// <summary>
    /// A continuation that represents a call flow.
    /// </summary>
    public class CallFlowContinuation : ContinuationBase
    {
        /// <summary>
        /// Gets or sets the result as returned by the function.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// An object to abort the callflow
        /// </summary>
        private readonly ICallFlowAsyncResult m_callFlowAsyncResult;

        /// <summary>
        /// Gets the call flow return value
        /// </summary>
        public CallFlowReturn CallflowReturn { get { return GetCallflowResult(); } }

        /// <summary>
        /// Creates a new instance of the CallFlowContinuation.
        /// </summary>
        /// <param name="callFlow">The function representing the call flow.</param>
        public CallFlowContinuation(System.Collections.Generic.IEnumerator<IContinuation> callFlow)
            : this(callFlow, -1)
        {
        }

        /// <summary>
        /// Creates a new instance of the CallFlowContinuation.
        /// </summary>
        /// <param name="callFlow">The function representing the call flow.</param>
        /// <param name="executeNow">If true, the code runs immediately in the same thread.</param>
        public CallFlowContinuation(System.Collections.Generic.IEnumerator<IContinuation> callFlow, bool executeNow)
            : this(callFlow, -1, executeNow)
        {
        }

        /// <summary>
        /// Creates a new instance of the CallFlowContinuation.
        /// </summary>
        /// <param name="callFlow">The function representing the call flow.</param>
        /// <param name="millisecondsTimeout">The timeout to invoke the callflow.</param>
        public CallFlowContinuation(System.Collections.Generic.IEnumerator<IContinuation> callFlow, int millisecondsTimeout)
            : this(callFlow, millisecondsTimeout, false)
        {
        }

        /// <summary>
        /// Creates a new instance of the CallFlowContinuation.
        /// </summary>
        /// <param name="callFlow">The function representing the call flow.</param>
        /// <param name="millisecondsTimeout">The timeout to invoke the callflow.</param>
        /// <param name="executeNow">If true, the code runs immediately in the same thread.</param>
        public CallFlowContinuation(System.Collections.Generic.IEnumerator<IContinuation> callFlow, int millisecondsTimeout, bool executeNow)
        {
            m_callFlowAsyncResult = Callflow.BeginExecute(callFlow, Callback, null, millisecondsTimeout, executeNow);
        }

        /// <summary>
        /// Aborts this call flow's continuation.
        /// </summary>
        public void Abort()
        {
            m_callFlowAsyncResult.Abort();
        }

        /// <summary>
        /// Gets a callflow return with exception or with the result of the sucesfull call flow.
        /// </summary>
        /// <returns>The callflowreturn</returns>
        public CallFlowReturn GetCallflowResult()
        {
            if (CallbackException != null)
            {
                return CallFlowReturn.FromException(CallbackException);
            }

            return CallFlowReturn.FromResult(Result);
        }

        /// <summary>
        /// Callback for the underlying call flow
        /// </summary>
        private void Callback(ICallFlowAsyncResult asyncResult)
        {
            var callFlowAsyncResult = (CallFlowAsyncResult)asyncResult;

            lock (this)
            {
                if (!SetCallbackCalled())
                {
                    return;
                }
                else
                {
                    try
                    {
                        callFlowAsyncResult.EndInvokeSilent();

                        if (callFlowAsyncResult.Exception != null)
                        {
                            CallbackException = callFlowAsyncResult.Exception;
                        }
                        else
                        {
                            Result = callFlowAsyncResult.Result;
                        }
                    }
                    catch (Exception ex)
                    {
                        CallbackException = ex;
                    }
                }
            }

            // The thread that called back is the one that finished the background processing. From here,
            // we don't know if the continuation has resumed the async function yet.
            // When continuation resume the async function, it surely will call Wait or GetResult or EndInvokeSilent,
            // and those will block on a wait handle if the result is not ready yet.
            // They also call SetContext.
            // SetCallbackCalled can block until every setting in this function is done.

            Continue();
        }
    }

    public class CallflowJoinContinuation : CallFlowContinuation
    {
        /// <summary>
        /// Gets the list of results as returned by the functions.
        /// </summary>
        public new System.Collections.Generic.List<ICallFlowAsyncResult> Result
        {
            get { return (System.Collections.Generic.List<ICallFlowAsyncResult>)base.Result; }
        }

        /// <summary>
        /// Creates a new instance of the CallFlowContinuation.
        /// </summary>
        /// <param name="callFlow">The function representing the call flow.</param>
        public CallflowJoinContinuation(System.Collections.Generic.IEnumerator<IContinuation> callFlow)
            : base(callFlow)
        {
        }

        /// <summary>
        /// Creates a new instance of the CallFlowContinuation.
        /// </summary>
        /// <param name="callFlow">The function representing the call flow.</param>
        /// <param name="millisecondsTimeout">The timeout to invoke the callflow.</param>
        public CallflowJoinContinuation(System.Collections.Generic.IEnumerator<IContinuation> callFlow, int millisecondsTimeout)
            : base(callFlow, millisecondsTimeout)
        {
        }
    }

    /// <summary>
    /// A continuation for any asynchronous operation already backed by a wait handle.
    /// Use this when you need to wait on a wait handle.
    /// </summary>
    public class WaitContinuation : Continuation
    {
        public bool TimedOut
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WaitContinuation" /> class.
        /// </summary>
        /// <param name="waitHandle">The wait handle to wait on.</param>
        public WaitContinuation(WaitHandle waitHandle)
            : this(waitHandle, Timeout.Infinite)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WaitContinuation" /> class.
        /// </summary>
        /// <param name="waitHandle">The wait handle to wait on.</param>
        /// <param name="millisecondsTimeout">The timeout in milliseconds.</param>
        public WaitContinuation(WaitHandle waitHandle, int millisecondsTimeout)
        {
            ThreadPool.RegisterWaitForSingleObject(waitHandle, WaitCallback, null, millisecondsTimeout, true);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WaitContinuation" /> class.
        /// </summary>
        /// <param name="waitHandle">The wait handle to wait on.</param>
        /// <param name="timeout">The timeout.</param>
        public WaitContinuation(WaitHandle waitHandle, TimeSpan timeout)
            : this(waitHandle, (int)timeout.TotalMilliseconds)
        {
        }

        /// <summary>
        /// Callback called by the ThreadPool when the underlying async operation has completed.
        /// </summary>
        private void WaitCallback(object state, bool timedOut)
        {
            TimedOut = timedOut;
            Callback();
        }
    }

    /// <summary>
    /// A continuation that will resume after some time.
    /// Use this when you need to wait for an arbitrary time.
    /// </summary>
    [SuppressMessage("BDL_Compilation_Warnings", "Lantedor_2270", Justification = "The underlying send is a async operation")]
    public class SleepContinuation : Continuation, IDisposable
    {
        private readonly Lantedor.Threading.ScheduledWorkHandle m_handle;
        private static readonly Lantedor.Threading.WorkScheduler s_sleepScheduler = new Lantedor.Threading.WorkScheduler();

        /// <summary>
        /// Initializes a new instance of the <see cref="SleepContinuation" /> class.
        /// </summary>
        /// <param name="millisecondsDelay">The delay in milliseconds.</param>
        public SleepContinuation(int millisecondsDelay)
        {
            m_handle = s_sleepScheduler.QueueWorkItem(Callback, millisecondsDelay);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SleepContinuation" /> class.
        /// </summary>
        /// <param name="delay">The delay.</param>
        public SleepContinuation(TimeSpan delay)
            : this((int)delay.TotalMilliseconds)
        {
        }

        public void Cancel()
        {
            m_handle.Cancel();
            ThreadPool.QueueUserWorkItem(_ => Callback());
        }

        /// <inheritdoc />
        void IDisposable.Dispose()
        {
            m_handle.Cancel();
        }
    }

    public class ResetableContinuation : Continuation
    {
        public ResetableContinuation()
            : base()
        {
        }

        public void Reset()
        {
            lock (this)
            {
                ResetState();
            }
        }
    }

    public class WaitAnyContinuation : Continuation
    {
        private System.Collections.Generic.List<ContinuationBase> m_continuations;

        /// <summary>
        /// Gets the completed continuation value
        /// </summary>
        public ContinuationBase CompletedContinuation { get; private set; }

        private object m_lock = new object();

        public WaitAnyContinuation(params ContinuationBase[] continuations)
        {
            if (continuations == null || continuations.Length < 2)
            {
                throw new ArgumentException("Collection should have two or more items.");
            }

            m_continuations = new System.Collections.Generic.List<ContinuationBase>(continuations);

            // We lock the region to make sure SetCompletedContinuation does not execute concurrently while
            // we are setting the completed continuation.
            lock (m_lock)
            {
                foreach (var c in continuations)
                {
                    ContinuationBase capture = c;
                    if (!c.SetContext(new AnonymousCallflowContext(() => SetCompletedContinuation(capture))))
                    {
                        // cont was already resolved
                        // do nothing because otherwise, there would be a chance of having
                        // more than one complete continuation being set.
                        SetCompletedContinuation(capture);
                        return;
                    }
                }
            }
        }

        private void SetCompletedContinuation(ContinuationBase c)
        {
            bool needCallback = false;

            lock (m_lock)
            {
                if (CompletedContinuation == null)
                {
                    CompletedContinuation = c;
                    needCallback = true;
                }
            }

            if (needCallback)
            {
                Callback();

                foreach (var cont in m_continuations)
                {
                    if (cont != c)
                    {
                        Disposable.TryDispose(cont);
                    }
                }
            }
        }
    }
}
