using System;
using System.Diagnostics;

namespace Lantedor.Concurrency
{
    /// <summary>
    /// The IAsyncResult implementation returned by the BeginExecute and BeginInvoke extension methods.
    /// </summary>
    public class CallFlowAsyncResult : AsyncResult, ICallFlowAsyncResult
    {
        internal CallFlowContext Context
        {
            get; set;
        }

        /// <summary>
        /// The result of the callflow.
        /// </summary>
        public object Result
        {
            get
            {
                return Context.Result;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CallFlowAsyncResult"/> class.
        /// </summary>
        /// <param name="callback">The callback to invoke when the operation has completed.</param>
        /// <param name="state">The AsyncState value.</param>
        public CallFlowAsyncResult(AsyncCallback callback, object state) : base(callback, state)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CallFlowAsyncResult"/> class.
        /// </summary>
        /// <param name="callback">The callback to invoke when the operation has completed.</param>
        /// <param name="state">The AsyncState value.</param>
        /// <param name="millisecondsTimeout">The delay after which the operation will time out.</param>
        public CallFlowAsyncResult(AsyncCallback callback, object state, int millisecondsTimeout) 
            : base(callback, state, millisecondsTimeout)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CallFlowAsyncResult"/> class.
        /// </summary>
        /// <param name="callback">The callback to invoke when the operation has completed.</param>
        /// <param name="state">The AsyncState value.</param>
        public CallFlowAsyncResult(CallFlowAsyncCallback callback, object state) 
            : base(callback == null ? (AsyncCallback)null : ar => callback((ICallFlowAsyncResult)ar), state)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CallFlowAsyncResult"/> class.
        /// </summary>
        /// <param name="callback">The callback to invoke when the operation has completed.</param>
        /// <param name="state">The AsyncState value.</param>
        /// <param name="millisecondsTimeout">The delay after which the operation will time out.</param>
        public CallFlowAsyncResult(CallFlowAsyncCallback callback, object state, int millisecondsTimeout)
            : base(callback == null ? (AsyncCallback)null : ar => callback((ICallFlowAsyncResult)ar), state, millisecondsTimeout)
        {
        }

        /// <summary>
        /// Ends the asynchronous operation and returns the callflow value.
        /// </summary>
        [DebuggerStepThrough]
        public object EndExecute()
        {
            EndInvoke();
            return Context.Result;
        }

        /// <summary>
        /// Ends the asynchronous operation and returns the callflow value.
        /// </summary>
        /// <param name="ex">The exception thrown by the callflow.</param>
        public object EndExecuteSilent(out Exception ex)
        {
            EndInvokeSilent();
            ex = Exception;
            return Context.Result;
        }

        /// <summary>
        /// Cancels the operation.
        /// </summary>
        public void Abort()
        {
            Context.Abort();
        }
    }
}
