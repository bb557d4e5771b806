using Lantedor.Diagnostics.Logging;
using System;
using System.Collections.Generic;
using System.Threading;


namespace Lantedor.Concurrency
{
    /// <summary>
    /// Execute input callflow or work on background thread, 
    /// always on the same context and reply initial caller with result.
    /// </summary>
    public class WorkerCallflow : Disposable
    {
        #region Declarations

        private readonly CallflowQueue<WorkContinuation> m_queue;
        private bool m_started;
        private Exception m_failure;
        private IEnumerator<IContinuation> m_callflowRun;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkerCallflow"/> class.
        /// </summary>
        public WorkerCallflow()
        {
            m_queue = new CallflowQueue<WorkContinuation>();
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            lock (this)
            {
                if (m_started)
                    throw new InvalidOperationException("Already started");
                m_started = true;
            }

            m_callflowRun = Run();
            Callflow.BeginExecute(m_callflowRun, result =>
            {
                try
                {
                    result.EndExecute();
                }
                catch (Exception ex)
                {
                    m_failure = ex;
                    GlobalLogManager.GetClassLogger(GetType()).TraceError(m_failure, "Exception caught on WorkerCallflow.Run() ...");
                }
            });
        }

        /// <summary>
        /// Executes an action on a background thread.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <returns></returns>
        public IEnumerator<IContinuation> ExecuteAsync(Action action)
        {
            var continuation = new ActionWorkContinuation(action);
            m_queue.Enqueue(continuation);
            yield return continuation;

            continuation.RethrowIfFaulted();
            yield return new CallFlowReturn(continuation.Result);
        }

        /// <summary>
        /// Executes a function on a background thread.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="func">The function.</param>
        /// <returns></returns>
        public IEnumerator<IContinuation> ExecuteAsync<T>(Func<T> func)
        {
            var continuation = new FuncWorkContinuation<T>(func);
            m_queue.Enqueue(continuation);
            yield return continuation;

            continuation.RethrowIfFaulted();
            yield return new CallFlowReturn(continuation.Result);
        }

        /// <summary>
        /// Executes a callflow on a background thread.
        /// </summary>
        /// <param name="callflow">The callflow.</param>
        /// <returns></returns>
        public IEnumerator<IContinuation> ExecuteAsync(IEnumerator<IContinuation> callflow)
        {
            var continuation = new CallflowWorkContinuation(callflow);
            m_queue.Enqueue(continuation);
            yield return continuation;

            continuation.RethrowIfFaulted();
            yield return new CallFlowReturn(continuation.Result);
        }

        /// <summary>
        /// Worker callflow that continuously dequeues and executes work items
        /// </summary>
        private IEnumerator<IContinuation> Run()
        {
            while (!IsDisposed)
            {
                var queueItem = m_queue.Dequeue();
                yield return queueItem;

                //make sure we are on a thread-pool thread
                if (!Thread.CurrentThread.IsThreadPoolThread)
                    yield return ThreadPoolContinuation.Switch();

                var continuation = queueItem.Value;
                if (continuation.MustExecuteAsync)
                {
                    var callflow = Callflow.CreateContinuation(continuation.ExecuteAsync());
                    yield return callflow;

                    try
                    {
                        callflow.EndContinuation();
                        continuation.Result = callflow.Result;
                    }
                    catch (Exception ex)
                    {
                        continuation.SetException(ex);
                    }

                    continuation.Result = callflow.Result;
                }
                else
                {
                    try
                    {
                        var result = continuation.Execute();
                        continuation.Result = result;
                    }
                    catch (Exception ex)
                    {
                        continuation.SetException(ex);
                    }
                }



                continuation.Callback();
            }
        }

        /// <summary>
        /// Called on dispose.
        /// </summary>
        protected override void OnDispose()
        {
            base.OnDispose();
        }

        class WorkContinuation : Continuation
        {
            /// <summary>
            /// Gets or sets the result.
            /// </summary>
            /// <value>
            /// The result.
            /// </value>
            public object Result { get; set; }

            /// <summary>
            /// Gets a value indicating whether [must execute async].
            /// </summary>
            /// <value>
            ///   <c>true</c> if [must execute async]; otherwise, <c>false</c>.
            /// </value>
            public virtual bool MustExecuteAsync
            {
                get { return false; }
            }

            /// <summary>
            /// Executes the work synchronously.
            /// </summary>
            /// <returns></returns>
            /// <exception cref="NotSupportedException"></exception>
            public virtual object Execute()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Executes the work asynchronously.
            /// </summary>
            /// <returns></returns>
            /// <exception cref="NotSupportedException"></exception>
            public virtual IEnumerator<IContinuation> ExecuteAsync()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Sets the exception.
            /// </summary>
            /// <param name="ex">The ex.</param>
            public void SetException(Exception ex)
            {
                CallbackException = ex;
            }
        }

        class ActionWorkContinuation : WorkContinuation
        {
            private Action m_action;

            public ActionWorkContinuation(Action action)
            {
                m_action = action;
            }

            public override object Execute()
            {
                m_action();
                return null;
            }
        }

        class FuncWorkContinuation<T> : WorkContinuation
        {
            private Func<T> m_func;

            public FuncWorkContinuation(Func<T> func)
            {
                m_func = func;
            }

            public override object Execute()
            {
                return m_func();
            }
        }

        class CallflowWorkContinuation : WorkContinuation
        {
            private IEnumerator<IContinuation> m_callflow;

            public override bool MustExecuteAsync
            {
                get { return true; }
            }

            public CallflowWorkContinuation(IEnumerator<IContinuation> callflow)
            {
                m_callflow = callflow;
            }

            public override IEnumerator<IContinuation> ExecuteAsync()
            {
                return m_callflow;
            }
        }
    }
}
