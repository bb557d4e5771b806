namespace Lantedor.Concurrency
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;
    using Lantedor.Diagnostics.Logging;

    /// <summary>Callflow compatible lock.</summary>
    public sealed class CallflowLock : IDisposable
    {
        /// <summary>Gets a value indicating whether to capture stack trace.</summary>
        private static bool CaptureStack { get; set; }

        /// <summary>Gets the underlying lock friendly name.</summary>
        public string FriendlyName { get; private set; }

        /// <summary>Gets a value indicating whether the lock is acquired.</summary>
        public bool IsLockTaken
        {
            get { return m_lockTaken; }
        }

        /// <summary>Gets an disposable object meant to be used with the using statement when a callflow lock should be returned.</summary>
        public IDisposable Lock { get; private set; }

        /// <summary>Gets an disposable object meant to be used with the using statement but blocks to acquire the lock.</summary>
        /// <remarks>Only use this if you are absolutely certain that you are not inside a callflow environment. If you are, the correct method would be to lock with the Wait method.</remarks>
        public IDisposable BlockingLock
        {
            get
            {
                BlockingEnter();
                return m_blockingUsingLock;
            }
        }

        #region Private member variables

        /// <summary>Exists so the lock we are using to lock inside the lock method is always different from the lock we want to manage.</summary>
        private readonly object m_internalLock = new object();

        /// <summary>True if the lock is taken.</summary>
        private bool m_lockTaken = false;

        /// <summary>List of enqueued continuations.</summary>
        private readonly Queue<LockContinuation> m_continuations;

        /// <summary>Object meant to be used with the using statement but blocks to acquire the lock.</summary>
        private readonly BlockingUsingLock m_blockingUsingLock;

        private readonly ILogger m_logger;

        #endregion

        #region Ctors

        /// <summary>
        /// Initializes a new instance of the <see cref="CallflowLock"/> class.
        /// </summary>
        /// <param name="friendlyName">The friendly name.</param>
        public CallflowLock(string friendlyName)
        {
            FriendlyName = friendlyName;
            m_logger = GlobalLogManager.CreateInstanceLogger(this, friendlyName);
            m_continuations = new Queue<LockContinuation>();
            Lock = new UsingLock(this);
            m_blockingUsingLock = new BlockingUsingLock(this);
        }

        #endregion

        #region Public methods

        /// <summary>Waits if the lock is acquired.</summary>
        /// <returns>A callflow continuation if the lock is taken or a continuation that is already performed if not locked.</returns>
        public IContinuation WaitIfLocked()
        {
            return Enter();
        }

        /// <summary>Enters the lock and returns when the lock is acquired. If the lock is already acquired, the function returns a continuation.</summary>
        /// <returns>
        /// A continuation. The continuation is already resolved if the lock was not previously taken.
        /// </returns>
        public IContinuation Enter()
        {
            lock (m_internalLock)
            {
                var continuation = new LockContinuation();

                if (!m_lockTaken)
                {
                    continuation.Callback();
                    m_lockTaken = true;
                }
                else
                {
                    m_continuations.Enqueue(continuation);
                }

                return continuation;
            }
        }

        /// <summary>Enters the lock and blocks until the lock is acquired.</summary>
        /// <remarks>Only use this if you are absolutely certain that you are not inside a callflow environment. If you are, the correct method would be to lock with the Wait method.</remarks>
        public void BlockingEnter()
        {
            ManualResetEventSlim evt = null;

            lock (m_internalLock)
            {
                if (!m_lockTaken)
                {
                    m_lockTaken = true;
                }
                else
                {
                    evt = new ManualResetEventSlim();

                    // Create a function that will be called when the lock is acquired.
                    var continuation = new LockContinuation(() => evt.Set());

                    m_continuations.Enqueue(continuation);
                }
            }

            evt?.Wait();
        }

        /// <summary>Exits the lock.</summary>
        public void Exit()
        {
            lock (m_internalLock)
            {
                if (m_continuations.Count == 0)
                {
                    m_lockTaken = false;
                }
                else
                {
                    var continuation = m_continuations.Dequeue();
                    ThreadPool.QueueUserWorkItem(LockCallback, continuation);
                }
            }
        }

        /// <summary>
        /// Callback after the thread pool has resumed. Just executes the callback that was set during Wait.
        /// </summary>
        /// <param name="state">The state.</param>
        private static void LockCallback(object state)
        {
            try
            {
                var continuation = (Continuation)state;

                continuation.Callback();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>List all waiting callflow locks.</summary>
        [DebugMethod]
        [SuppressMessage("BDL_Compilation_Warnings", "Lantedor_2303", Justification = "Only for debugging purposes")]
        string ListCallflowLocks()
        {
            var count = 0;
            lock (m_internalLock)
            {
                count = m_continuations.Count;
            }

            return count > 0 ? FriendlyName + $" [{count}]" : FriendlyName;
        }

        /// <summary>Traverses through the stack returns the stack trace for all blocked continuations of this instance.</summary>
        [DebugMethod]
        [SuppressMessage("BDL_Compilation_Warnings", "Lantedor_2303", Justification = "Internal usage only.")]
        [SuppressMessage("BDL_Compilation_Warnings", "Lantedor_2320", Justification = "Only for debugging purposes")]
        void ShowBlockedStackTrace()
        {
            List<LockContinuation> continuations;
            lock (m_internalLock)
            {
                continuations = m_continuations.ToList();
            }

            if (continuations.Count > 0)
            {
                DebugMethodContext.Output.AppendLine(FriendlyName + $" [{continuations.Count}]");
                foreach (var continuation in continuations)
                {
                    DebugMethodContext.Output.AppendLine(continuation.ToString());
                    DebugMethodContext.Output.AppendLine("-----------");
                }
            }
        }

        /// <summary>Debug method to print the callstack as well.</summary>
        [DebugMethod]
        [SuppressMessage("BDL_Compilation_Warnings", "Lantedor_2320", Justification = "Only for debugging purposes")]
        [SuppressMessage("BDL_Compilation_Warnings", "Lantedor_2303", Justification = "Only for debugging purposes")]
        static string EnableCaptureStack()
        {
            CaptureStack = true;
            return "Capture stack enabled";
        }

        /// <summary>Debug method to turn-off callstack capturing.</summary>
        [DebugMethod]
        [SuppressMessage("BDL_Compilation_Warnings", "Lantedor_2303", Justification = "Only for debugging purposes")]
        static string DisableCaptureStack()
        {
            CaptureStack = false;
            return "Capture stack disabled";
        }

        public void Dispose()
        {
            m_logger.Dispose();
        }

        #endregion

        #region Inner Classes

        private class LockContinuation : Continuation
        {
            /// <summary>Used for debugging purposes to store entry stack trace.</summary>
            private string m_stackTrace;

            #region Ctors

            public LockContinuation()
                : base()
            {
                SetStackTrace();
            }

            public LockContinuation(Action innerCallback)
                : base(innerCallback)
            {
                SetStackTrace();
            }

            #endregion

            private void SetStackTrace()
            {
                m_stackTrace = CallflowLock.CaptureStack ? new StackTrace(2, true).ToString() : "Stack trace unavailable";
            }

            public override string ToString()
            {
                return m_stackTrace;
            }
        }

        /// <summary>Class meant to be used with the using statement when a callflow lock should be returned.</summary>
        private class UsingLock : IDisposable
        {
            /// <summary>The callflow lock.</summary>
            private readonly CallflowLock m_lock;

            /// <summary>
            /// Creates a new instance of the UsingLock class.
            /// </summary>
            ///  <param name="callflowLock">The callflow lock.</param>
            public UsingLock(CallflowLock callflowLock)
            {
                m_lock = callflowLock;
            }


            /// <summary>Releases the lock.</summary>
            public void Dispose()
            {
                m_lock.Exit();
            }
        }

        /// <summary>Class meant to be used with the using statement but blocks to acquire the lock.</summary>
        private class BlockingUsingLock : IDisposable
        {
            /// <summary>The callflow lock.</summary>
            private readonly CallflowLock m_lock;

            /// <summary>
            /// Creates a new instance of the BlockingUsingLock class.
            /// </summary>
            ///  <param name="callflowLock">The callflow lock.</param>
            public BlockingUsingLock(CallflowLock callflowLock)
            {
                m_lock = callflowLock;
            }


            /// <summary>Releases the lock.</summary>
            public void Dispose()
            {
                m_lock.Exit();
            }
        }
        #endregion
    }
}
