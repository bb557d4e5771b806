using System;
using System.Collections;
using System.Collections.Generic;

namespace Lantedor.Concurrency
{
    /// <summary>
    /// Executor that provides and controls multiple active callflow
    /// </summary>
    public sealed class CallflowExecutor : IDisposable
    {
        #region Nested Types

        private class ExecutorAsyncResult : AsyncResult
        {
            public ExecutorAsyncResult(AsyncCallback callback, object state)
                : base(callback, state) { }

            public object Result { get; set; }
        }

        private struct CallFlowRequest
        {
            public IEnumerator<IContinuation> Callflow { get; set; }

            public ExecutorAsyncResult AsyncResult { get; set; }

            public bool IsLastItem => Callflow == null;

            public static CallFlowRequest CreateLastItem()
            {
                return new CallFlowRequest();
            }
        }

        #endregion


        private readonly int m_callflowTimeout;

        private readonly bool m_executeForPassOnCurrentContext;

        private readonly CallflowSemaphore m_semaphore;

        private CallflowQueue<CallFlowRequest> m_queue;

        private Continuation m_exit;


        /// <summary>
        /// Gets if the executor is disposed
        /// </summary>
        /// <value>True if the executor is disposed</value>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Gets the queued request count
        /// </summary>
        public int QueuedRequestCount => m_queue.Count;

        /// <summary>
        /// Create a new instance of <see cref="CallflowExecutor"/>, that limit the 
        /// maximum number of concurrent callflow to <paramref name="maxConcurrency"/>. 
        /// </summary>
        /// <param name="maxConcurrency">The maximum number of concurrent callflow.</param>
        /// <param name="callflowTimeout">The callflow timeout caller should use to call step.</param>
        public CallflowExecutor(int maxConcurrency, int callflowTimeout)
            : this(maxConcurrency, callflowTimeout, false) { }
        
        /// <summary>
        /// Create a new instance of <see cref="CallflowExecutor"/> with the option to execute next step from
        /// previous step context
        /// </summary>
        /// <param name="maxConcurrency">The maximum number of concurrent callflow executions</param>
        /// <param name="callflowTimeout">Timeout (in milliseconds) between step.</param>
        /// <param name="executeForPassOnCurrentContext">
        /// If true, the execution of next step will start from previous step context instead of starting 
        /// from current <see cref="CallflowExecutor"/> context
        /// </param>
        public CallflowExecutor(int maxConcurrency, int callflowTimeout, bool executeForPassOnCurrentContext)
        {
            m_callflowTimeout = callflowTimeout;
            m_executeForPassOnCurrentContext = executeForPassOnCurrentContext;
            m_semaphore = new CallflowSemaphore(maxConcurrency);
            m_queue = new CallflowQueue<CallFlowRequest>(executeForPassOnCurrentContext);
            m_exit = new Continuation();

            Callflow.BeginExecute(ExecutionCallflow(), asyncResult => 
            {
                try
                {
                    asyncResult.EndExecute();
                }
                catch(Exception ex)
                {
                    UnhandledException.OnUnhandledException(ex);
                }
            }, 0, executeForPassOnCurrentContext);
        }

        private IEnumerator<IContinuation> ExecutionCallflow()
        {
            while (true)
            {
                var queueItem = m_queue.Dequeue();
                yield return queueItem;

                var request = queueItem.Value;
                //indication to exit
                if (request.IsLastItem)
                    break;

                yield return m_semaphore.Wait();

                Callflow.BeginExecute(request.Callflow, asyncResult =>
                {
                    m_semaphore.Release();

                    CallFlowAsyncResult result = (CallFlowAsyncResult)asyncResult;
                    result.EndInvokeSilent();
                    request.AsyncResult.Result = result.Result;
                    request.AsyncResult.Complete(result.Exception);
                }, null, m_callflowTimeout, m_executeForPassOnCurrentContext);
            }

            //make sure the semaphore is fully released before exiting
            for (int i = 0; i < m_semaphore.MaximumCount; i++)
            {
                yield return m_semaphore.Wait();
            }

            m_exit.Callback();
        }

        /// <summary>
        /// Begins the asynchronous execution of a callflow.
        /// </summary>
        /// <param name="callflow">The callflow to execute.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="state">The state.</param>
        /// <returns></returns>
        public IAsyncResult BeginExecute(IEnumerator<IContinuation> callflow, AsyncCallback callback, object state)
        {
            var result = new ExecutorAsyncResult(callback, state);

            lock (this)
            {
                if (IsDisposed)
                {
                    result.Complete(new ObjectDisposedException("CallflowExecutor"));
                }
                else
                {
                    m_queue.Enqueue(new CallFlowRequest
                    {
                        Callflow = callflow,
                        AsyncResult = result
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Ends the execute.
        /// </summary>
        /// <param name="asyncResult">The result.</param>
        /// <returns></returns>
        public object EndExecute(IAsyncResult asyncResult)
        {
            var result = (ExecutorAsyncResult)asyncResult;
            result.EndInvoke();
            return result.Result;
        }

        /// <summary>
        /// Disposes the instance of <see cref="CallflowExecutor"/>
        /// </summary>
        public void Dispose()
        {
            Dispose(TimeSpan.MaxValue);
        }

        /// <summary>
        /// Disposes the instance of <see cref="CallflowExecutor"/>
        /// </summary>
        /// <param name="timeout">The wait timeout.</param>
        /// <returns>False if it time out.</returns>
        public bool Dispose(TimeSpan timeout)
        {
            //normalize InfiniteTimeSpan to -1
            int normalizeTimeout = -1;
            if (timeout > TimeSpan.Zero && timeout < TimeSpan.MaxValue)
            {
                normalizeTimeout = (int)timeout.TotalMilliseconds;
            }

            //in this case, we send a callflow that will exit when all request are completed from the queue.
            var asyncResult = (CallFlowAsyncResult) Callflow.BeginExecute(DisposeCallflow(), null, normalizeTimeout); 
            asyncResult.EndInvokeSilent(); // we check exception manually
            return asyncResult.Exception == null;
        }

        /// <summary>
        /// Callflow that manages the disposal of <see cref="CallflowExecutor"/>
        /// </summary>
        /// <returns>Async Enumerator</returns>
        public IEnumerator<IContinuation> DisposeCallflow()
        {
            lock (this)
            {
                if (IsDisposed) yield break;
               
                IsDisposed = true;

                //execution callflow will terminate when a CallFlowRequest has its IsLastItem flag to true
                m_queue.Enqueue(CallFlowRequest.CreateLastItem());
            }
            yield return m_exit;
        }
    }
}
