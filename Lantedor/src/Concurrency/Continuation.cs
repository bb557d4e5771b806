namespace Lantedor.Concurrency
{
    using System;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.ExceptionServices;
    using System.Threading;
    using Lantedor.Diagnostics;
    using Lantedor.Diagnostics.Logging;

    /// <summary>
    /// A continuation association to an asynchronous operation.
    /// </summary>
    public class ContinuationBase : IContinuation
    {
        /// <summary>
        /// Get the constructor call stack to the async operation which created the continuation not resolved.
        /// </summary>
        internal string ConstructorCallstack
        {
            get;
            private set;
        }
        /// <summary>
        /// Gets or sets a value indicating whether callback reentrancy should be prevented.
        /// </summary>
        public bool PreventReentrancy { get; set; }

        /// <summary>
        /// Gets a value indicating whether this callback was called.
        /// </summary>
        public bool CallbackCalled { get; private set; }

        /// <summary>
        /// Gets or sets the callback exception.
        /// </summary>
        public Exception CallbackException
        {
            get
            {
                return CallbackExceptionDispatchInfo?.SourceException;
            }
            protected set
            {
                CallbackExceptionDispatchInfo = value != null ? ExceptionDispatchInfo.Capture(value) : null;
            }
        }

        /// <summary>
        /// Gets the callback exception and its stack trace captured.
        /// </summary>
        public ExceptionDispatchInfo CallbackExceptionDispatchInfo { get; private set; }

        /// <summary>
        /// The context to use when calling the callback in.
        /// </summary>
        private ICallflowContext m_context;

        /// <summary>
        /// Initializes a new instance of the <see cref="ContinuationBase" /> class.
        /// </summary>
        public ContinuationBase()
        {
            if (CallFlowContext.CaptureStackEnabled)
            {
                ConstructorCallstack = new StackTrace(2, true).ToString();
            }
        }

        /// <summary>
        /// Call back in this function to propagate the exception if present.
        /// </summary>
        [SuppressMessage("SonarLint", "S4458", Justification = "Documentation suggestion")]
        [DebuggerHidden]
        [DebuggerStepThrough]
        public void RethrowIfFaulted()
        {
            CallbackExceptionDispatchInfo?.Throw();
        }

        /// <summary>
        /// Call back in this function to propagate the exception if present, as well as end the continuation. The continuation is stopped before the exception is thrown.
        /// </summary>
        [DebuggerHidden]
        [DebuggerStepThrough]
        public void EndContinuation()
        {
            RethrowIfFaulted();
        }

        /// <summary>
        /// Tries to set the context. If context can't be set without causing a race conditions, it doesn't set at all.
        /// </summary>
        /// <param name="context">The context to set.</param>
        /// <returns>True if the context got set, false if the context wasn't set.</returns>
        internal bool SetContext(ICallflowContext context)
        {
            lock (this)
            {
                if (CallbackCalled)
                {
                    if (PreventReentrancy)
                    {
                        // Pulse the waiting thread sitting in SetCallbackCalled
                        Monitor.Pulse(this);
                    }
                    else
                    {
                        // Don't set anything and be done with this.
                        return false;
                    }
                }

                // At this point, the callback was not called, or reentrancy prevention is off
                // so we set the context in a normal way.

                m_context = context;
            }

            return true;
        }

        /// <summary>
        /// A callback must call this function so that we avoid a race condition between the callback setting the context and the thread calling back.
        /// </summary>
        /// <returns>True if the callback was not previously called or if we waited for the context to be set.</returns>
        protected bool SetCallbackCalled()
        {
            if (CallbackCalled)
            {
                return false;
            }
            else
            {
                CallbackCalled = true;

                // When true, Context couldn't be set in the callback because it needs the return value.
                if (PreventReentrancy && m_context == null)
                {
                    // Wait until the thread that has finished the background processing has set the context.
                    Monitor.Wait(this);
                }

                return true;
            }
        }

        /// <summary>
        /// Continues execution using the continuation's context.
        /// </summary>
        protected void Continue()
        {
            if (m_context != null)
            {
                m_context.Continue();
            }
        }

        protected virtual void ResetState()
        {
            m_context = null;
            CallbackCalled = false;
            CallbackException = null;
        }
    }

    /// <summary>
    /// A continuation association to an asynchronous operation.
    /// </summary>
    public class Continuation : ContinuationBase
    {
        /// <summary>
        /// The internal callback.
        /// </summary>
        private readonly Action m_innerCallback;

        /// <summary>
        /// Initializes a new instance of the <see cref="Continuation" /> class.
        /// </summary>
        public Continuation()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Continuation" /> class.
        /// </summary>
        /// <param name="innerCallback">The inner callback.</param>
        public Continuation(Action innerCallback)
        {
            m_innerCallback = innerCallback;
        }

        /// <summary>
        /// Callback for the underlying asynchronous operation that the continuation is executed for.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", Justification = "More readable this way.")]
        public void Callback()
        {
            lock (this)
            {
                if (!SetCallbackCalled())
                {
                    return;
                }
                else
                {
                    if (m_innerCallback != null)
                    {
                        try
                        {
                            m_innerCallback();
                        }
                        catch (Exception ex)
                        {
                            CallbackException = ex;
                        }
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

    /// <summary>
    /// A continuation association to an asynchronous operation.
    /// </summary>
    /// <typeparam name="T">The return type of the underlying asynchronous operation that the continuation is executed for.</typeparam>
    public class Continuation<T> : ContinuationBase
    {
        /// <summary>
        /// The internal callback.
        /// </summary>
        private readonly Action<T> m_innerCallback;

        /// <summary>
        /// Gets the value of the asynchronous operation that the continuation is executed for.
        /// </summary>
        public T CallbackValue { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Continuation&lt;T&gt;" /> class.
        /// </summary>
        public Continuation()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Continuation&lt;T&gt;" /> class.
        /// </summary>
        /// <param name="innerCallback">The inner callback.</param>
        public Continuation(Action<T> innerCallback)
        {
            m_innerCallback = innerCallback;
        }

        /// <summary>
        /// Callback for the underlying asynchronous operation that the continuation is executed for.
        /// </summary>
        /// <param name="callbackValue">The value of the asynchronous operation that the continuation is executed for.</param>
        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", Justification = "More readable this way.")]
        public void Callback(T callbackValue)
        {
            lock (this)
            {
                if (!SetCallbackCalled())
                {
                    return;
                }
                else
                {
                    CallbackValue = callbackValue;

                    if (m_innerCallback != null)
                    {
                        try
                        {
                            m_innerCallback(callbackValue);
                        }
                        catch (Exception ex)
                        {
                            CallbackException = ex;
                        }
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

    /// <summary>
    /// A continuation association to an asynchronous operation.
    /// </summary>
    /// <typeparam name="T1">The return type 1 of the underlying asynchronous operation that the continuation is executed for.</typeparam>
    /// <typeparam name="T2">The return type 2 of the underlying asynchronous operation that the continuation is executed for.</typeparam>
    public class Continuation<T1, T2> : ContinuationBase
    {
        /// <summary>
        /// The internal callback.
        /// </summary>
        private readonly Action<T1, T2> m_innerCallback;

        /// <summary>
        /// Gets the value 1 of the asynchronous operation that the continuation is executed for.
        /// </summary>
        public T1 CallbackValue1 { get; private set; }

        /// <summary>
        /// Gets the value 2 of the asynchronous operation that the continuation is executed for.
        /// </summary>
        public T2 CallbackValue2 { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Continuation&lt;T&gt;" /> class.
        /// </summary>
        public Continuation()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Continuation&lt;T&gt;" /> class.
        /// </summary>
        /// <param name="innerCallback">The inner callback.</param>
        public Continuation(Action<T1, T2> innerCallback)
        {
            m_innerCallback = innerCallback;
        }

        /// <summary>
        /// Callback for the underlying asynchronous operation that the continuation is executed for.
        /// </summary>
        /// <param name="callbackValue1">The value 1 of the asynchronous operation that the continuation is executed for.</param>
        /// <param name="callbackValue2">The value 2 of the asynchronous operation that the continuation is executed for.</param>
        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", Justification = "More readable this way.")]
        public void Callback(T1 callbackValue1, T2 callbackValue2)
        {
            lock (this)
            {
                if (!SetCallbackCalled())
                {
                    return;
                }
                else
                {
                    CallbackValue1 = callbackValue1;
                    CallbackValue2 = callbackValue2;

                    if (m_innerCallback != null)
                    {
                        try
                        {
                            m_innerCallback(callbackValue1, callbackValue2);
                        }
                        catch (Exception ex)
                        {
                            CallbackException = ex;
                        }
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
}
