/*
 * Runs one dedicated thread that drains a shared message queue and passes the messages in batches
 * to a caller-supplied handler, together with a state object. Producers call QueueMessage, which
 * enqueues under the write lock and sets the ready event. ThreadMessagePump wakes on that event or
 * on its timeout, copies messages into a private work queue and calls the handler inside the
 * responsiveness monitor. Items implementing ICriticalThreadWorkItem are wrapped as delegates and
 * tracked, so each is run or cancelled after every batch, on ClearQueue and on dispose;
 * SwitchToThread builds on this. Dispose must come from another thread: it sets the stop event,
 * then waits on the dispose event that the pump sets when it exits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

using Lantedor.Diagnostics;
using Lantedor.Diagnostics.Dump;
using Lantedor.Diagnostics.Logging;
using Lantedor.Diagnostics.Performance;
using Lantedor.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace Lantedor.Threading
{
    /// <summary>
    /// Owns the worker thread, the queue and its lock, and the events that link producers, the pump
    /// and disposal. The three counter definitions below are shared by all instances, and each
    /// instance opens them on its worker thread.
    /// </summary>
    public class TQueueMsgThread :
        IDisposable
    {
        #region Inner Classes

        /// <summary>
        /// Awaitable that resumes the awaiting code on the worker thread by queueing itself as a
        /// critical work item. The pump runs it through ExecuteWorkItem. ClearQueue, the pump's
        /// post-batch sweep and dispose cancel it through CancelWorkItem, and its ThrowOnCancelled
        /// override picks the message for the exception.
        /// </summary>
        private class SwitchAwaiter : ThreadSwitchAwaitable, ICriticalThreadWorkItem
        {
            private TQueueMsgThread m_context;

            /// <summary>
            /// When true, IsCompleted stays false even on the worker thread, so the continuation is
            /// queued behind the messages already waiting.
            /// </summary>
            private bool m_forceYield;

            /// <summary>
            /// Set at construction when there is no live thread, and later overwritten by
            /// CancelWorkItem. It makes IsCompleted true and selects which message ThrowOnCancelled
            /// reports.
            /// </summary>
            private bool m_disposed;

            public SwitchAwaiter(TQueueMsgThread context, bool forceYield)
            {
                m_context = context;
                m_forceYield = forceYield;
                // Captured once, so an awaiter created during or after dispose reports completion
                // at once instead of queueing onto a thread that will not run it.
                m_disposed = context.m_oThread == null || context.m_fDisposed || context.m_disposing;
            }

            public override bool IsCompleted
            {
                get
                {
                    var messageThread = m_context.m_oThread;
                    // Completed means continue synchronously: either there is no thread to switch
                    // to, or the caller is already on the worker and no yield was asked for.
                    // Example: awaiting from inside a handler with forceYield false returns true,
                    // and nothing is queued.
                    return m_disposed || messageThread == null || (messageThread.ManagedThreadId == Thread.CurrentThread.ManagedThreadId && !m_forceYield);
                }
            }

            /// <summary>
            /// m_disposed tells cancellation during dispose (CancelWorkItem(true)) apart from
            /// cancellation with false, such as by ClearQueue.
            /// </summary>
            protected override void ThrowOnCancelled()
            {
                if (m_disposed)
                {
                    throw new InvalidOperationException("The worker thread \"" + m_context.ThreadName + "\" is disposing or disposed.");
                }

                throw new InvalidOperationException("The worker thread \"" + m_context.ThreadName + "\" had its queue cleared.");
            }

            protected override void EnqueueThis()
            {
                // Goes through QueueMessage, so a thread that is disposing cancels the awaiter at
                // once instead of storing it.
                m_context.QueueMessage(this);
            }

            public void CancelWorkItem(bool threadDisposing)
            {
                // Stored before Cancel so that the exception raised for this cancellation names
                // the right cause.
                m_disposed = threadDisposing;
                Cancel();
            }

            /// <summary>
            /// Called by the pump through the VoidDelegate it wraps around each critical item.
            /// </summary>
            public void ExecuteWorkItem()
            {
                ExecuteNow();
            }
        }

        #endregion

        #region Performance counters

        /// <summary>
        /// Total number of messages currently waiting in the queue.
        /// </summary>
        public static PerformanceCounterDefinition QueuedMessages = new PerformanceCounterDefinition
        {
            CategoryName = "Lantedor.QueueMessageThread",
            CounterName = "# of messages in queue",
            HelpString = "Total number of messages currently waiting in the queue.",
            CounterType = PerformanceCounterType.NumberOfItems32,
        };

        /// <summary>
        /// Number of messages processed per second.
        /// </summary>
        public static PerformanceCounterDefinition ProcessedMessages = new PerformanceCounterDefinition
        {
            CategoryName = "Lantedor.QueueMessageThread",
            CounterName = "# of messages processed/sec",
            HelpString = "Number of messages processed per second.",
            CounterType = PerformanceCounterType.RateOfCountsPerSecond32,
            BaseCounterName = "Total number of processed messages",
            BaseHelpString = "Total number of processed messages.",
        };

        /// <summary>
        /// Average time per operation.
        /// </summary>
        public static PerformanceCounterDefinition AverageProcessingTime = new PerformanceCounterDefinition
        {
            CategoryName = "Lantedor.QueueMessageThread",
            CounterName = "Average time per operation",
            HelpString = "Average time per operation.",
            CounterType = PerformanceCounterType.AverageTimer32,
            BaseCounterName = "Average time per operation base",
            BaseHelpString = "Average time per operation base.",
        };

        #endregion

        #region Members

		/// <summary>
		/// Set at the start of the private Dispose. The pump loop checks it to stop, and
		/// QueueMessage and ClearQueue check it before touching the queue.
		/// </summary>
		private bool			m_fDisposed;
        /// <summary>
        /// Set earlier than m_fDisposed by DisposeAndWait, so new messages are refused while the
        /// queued ones drain.
        /// </summary>
        private bool            m_disposing;
        /// <summary>
        /// These three counters are opened by CreatePerformanceCounters on the worker thread. They
        /// stay null if that fails or has not run yet, so every use checks for null.
        /// </summary>
        private NumberOfPerformanceCounter      m_numberOfMessagesInQueue;
        private RateOfCountsPerSecondPerformanceCounter m_numberOfMessagePerSecond;
        private AverageTimer32PerformanceCounter m_avgTimePerMessage;

        /// <summary>
        /// Pump wait timeout in milliseconds. The value -1 becomes 15000 when the pump starts, and
        /// the watchdog is pinged each time a wait ends.
        /// </summary>
        private int m_nThreadTimeout;
		
		/// <summary>
		/// Null until StartThread runs, and set to null again by dispose.
		/// </summary>
		protected Thread						m_oThread;

        /// <summary>
        /// Shared between producers and the pump. It is changed only under the write lock of
        /// m_objTransmitLock, while the pump reads Count without the lock.
        /// </summary>
        protected	Queue m_objMessageQueue;

        /// <summary>
        /// Guards opening and closing of the counters, because opening happens on the worker and
        /// closing on the disposing thread.
        /// </summary>
        private readonly object m_counterLock = new object();

        protected	ThreadPriority			m_eThreadPriority;
        protected	ApartmentState			m_eApartmentState;
        protected	bool					m_fRunInBackground;
        /// <summary>
        /// Batch size. Above zero, the handler gets at most this many messages per call; zero or
        /// less drains the whole queue into one batch.
        /// </summary>
        protected	int						m_nMsgQtyToSend;
        /// <summary>
        /// The write lock covers every enqueue, dequeue and clear; the read lock is used only by
        /// QueueSize.
        /// </summary>
        protected	ReaderWriterLockSlim    m_objTransmitLock;
		/// <summary>
		/// Auto-reset, so one Set wakes the pump once however many messages were queued; the pump
		/// then drains all that it finds.
		/// </summary>
		protected	AutoResetEvent m_eventMessageReady;

		/// <summary>
		/// Tells the pump to leave its loop; it sits in slot 0 of the wait array.
		/// </summary>
		protected	ManualResetEvent		m_eventStopMessage;
		/// <summary>
		/// Set by the pump in its finally block once it has exited; Dispose and StopThread wait on
		/// it.
		/// </summary>
		protected	ManualResetEvent		m_eventDispose;
        /// <summary>
        /// Created only by BeginDispose and handed to its caller; it is set near the end of the
        /// private Dispose.
        /// </summary>
        protected   ManualResetEvent        m_eventBeginDispose;

        /// <summary>
        /// Batch handler: receives the private work queue and m_objState.
        /// </summary>
        protected	VoidDelegate<Queue, object> m_delMsgReady;
		/// <summary>
		/// Init runs once on the worker before the loop, End runs once after the loop, and Ping
		/// runs after every wait, after every batch, and from Ping().
		/// </summary>
		protected	VoidDelegate			m_delWdInitCallback;
		protected	VoidDelegate			m_delWdEndCallback;
		protected	VoidDelegate			m_delWdPingCallback;
		protected	Object					m_objState;
        private readonly ILogger m_objLogger;
        private readonly string m_szThreadName;
        /// <summary>
        /// True while a batch is being copied and handled; read without locking by QueueExecuting.
        /// </summary>
        private bool m_fQueueExecuting;
        /// <summary>
        /// Wraps every handler call. It is built with ResponsivenessExpirationAction and
        /// IsPerformanceLoggerActive, and ConfigureResponsivenessMonitor sets its acceptable delay.
        /// </summary>
        private readonly ResponsivenessMonitor m_responsivenessMonitor;
        /// <summary>
        /// Null until ConfigureResponsivenessMonitor runs; while null, IsPerformanceLoggerActive
        /// returns false.
        /// </summary>
        private ILogger m_responsivenessLogger;

        #endregion

        #region Properties

        public TimeSpan ThreadTimeout
        {
            get
            {
                // Zero or negative values, including the -1 that means default before the pump
                // starts, read as zero.
                if (m_nThreadTimeout <= 0)
                    return TimeSpan.Zero;

                // TimeSpan ticks are 100 ns, so there are 10000 ticks per millisecond: 15000 ms
                // becomes 150,000,000 ticks, which is 15 seconds.
                return new TimeSpan(10000 * (long)m_nThreadTimeout);
            }
            set
            {
                var threadTimeout = (int)value.TotalMilliseconds;
                // A zero or negative span falls back to 15000 ms. The cast truncates fractions, so
                // 0.5 ms becomes 0 and then 15000.
                m_nThreadTimeout = threadTimeout <= 0 ? 15000 : threadTimeout;
            }
        }

        /// <summary>
        /// Return the number of messages in the queue
        /// </summary>
        public int QueueSize
        {
            get
            {
                // The read lock lets several callers read the count together, while producers and
                // the pump take the write lock to change the queue.
                m_objTransmitLock.EnterReadLock();
                try
                {
                    return m_objMessageQueue.Count;
                }
                catch
                {
                    // Any failure while reading the count is reported as an empty queue.
                    return 0;
                }
                finally
                {
                    m_objTransmitLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// True if the queue is currently executing.
        /// </summary>
        public bool QueueExecuting
        {
            get { return m_fQueueExecuting; }
        }

        public string ThreadName
        {
            get { return m_szThreadName; }
        }

        /// <summary>
        /// Returns the user defined state object
        /// </summary>
        public object State
        {
            get { return m_objState; }
            set { m_objState = value; }
        }

        public int ManagedThreadId
        {
            // Throws a NullReferenceException before StartThread or after dispose, because
            // m_oThread is then null.
            get { return m_oThread.ManagedThreadId; }
        }

        /// <summary>
        /// Allow to know if an Invoke or BeginInvoke is needed.
        /// </summary>
        public bool InvokeRequired
        {
            // True when the caller is not the worker thread, so the work has to be queued to run
            // there; it has the same requirement on m_oThread as ManagedThreadId.
            get { return ManagedThreadId != Thread.CurrentThread.ManagedThreadId; }
        }
        #endregion

        #region Constructors / Destructors / Disposer

        /// <summary>
        /// Runs no setup besides field initializers, so the queue, lock, events, logger and monitor
        /// all stay null.
        /// </summary>
        protected TQueueMsgThread()
		{
		}

        /// <summary>
        /// Passes -1 for batch size and timeout. The whole queue then goes in one batch and the
        /// pump waits 15000 ms per idle pass. The thread runs in the background and starts at once.
        /// </summary>
        public TQueueMsgThread(
            string szThreadName,
			VoidDelegate<Queue, object>  dlgMsgReady,
			object state)
		    : this(szThreadName, dlgMsgReady, null, null, null, state, -1, -1, true) { }

		/// <summary>
		/// Normal priority, and the thread starts at once.
		/// </summary>
		public TQueueMsgThread(
            string szThreadName,
			VoidDelegate<Queue, object>  delMsgReady,
			VoidDelegate delWdInitCallback,
			VoidDelegate delWdEndCallback,
			VoidDelegate delWdPingCallback,
			Object			state,
			int				nMsgQtyToSend,
            int              nThreadTimeout,
			bool			fRunInBackground)
            : this(szThreadName, ThreadPriority.Normal, delMsgReady, delWdInitCallback, delWdEndCallback, delWdPingCallback, state, nMsgQtyToSend, nThreadTimeout, fRunInBackground, true) { }

		public TQueueMsgThread(
            string szThreadName,
			ThreadPriority	eThreadPriority,
			VoidDelegate<Queue, object>  delMsgReady,
			VoidDelegate delWdInitCallback,
			VoidDelegate delWdEndCallback,
			VoidDelegate delWdPingCallback,
			Object			state,
			int				nMsgQtyToSend,
            int              nThreadTimeout,
			bool			fRunInBackground)
            : this(szThreadName, eThreadPriority, delMsgReady, delWdInitCallback, delWdEndCallback, delWdPingCallback, state, nMsgQtyToSend, nThreadTimeout, fRunInBackground, true) { }

		/// <summary>
		/// Stack size 0 lets the runtime choose its default.
		/// </summary>
		public TQueueMsgThread(
            string szThreadName,
			ThreadPriority	eThreadPriority,
			ApartmentState	eApartmentState,
			VoidDelegate<Queue, object>  delMsgReady,
			VoidDelegate delWdInitCallback,
			VoidDelegate delWdEndCallback,
			VoidDelegate delWdPingCallback,
			Object			state,
			int				nMsgQtyToSend,
            int              nThreadTimeout,
			bool			fRunInBackground)
            : this(szThreadName, eThreadPriority, eApartmentState, delMsgReady, delWdInitCallback, delWdEndCallback, delWdPingCallback, state, nMsgQtyToSend, nThreadTimeout, fRunInBackground, true,  0) { }

        public TQueueMsgThread(
            string szThreadName,
            ThreadPriority eThreadPriority,
            VoidDelegate<Queue, object> delMsgReady,
            VoidDelegate delWdInitCallback,
            VoidDelegate delWdEndCallback,
            VoidDelegate delWdPingCallback,
            Object state,
            int nMsgQtyToSend,
            int nThreadTimeout,
            bool fRunInBackground,
            bool fStartThread)
            : this(szThreadName, eThreadPriority, delMsgReady, delWdInitCallback, delWdEndCallback, delWdPingCallback, state, nMsgQtyToSend, nThreadTimeout, fRunInBackground, fStartThread, 0) { }

        /// <summary>
        /// Uses the MTA apartment.
        /// </summary>
        public TQueueMsgThread(
            string szThreadName,
            ThreadPriority eThreadPriority,
            VoidDelegate<Queue, object> delMsgReady,
            VoidDelegate delWdInitCallback,
            VoidDelegate delWdEndCallback,
            VoidDelegate delWdPingCallback,
            Object state,
            int nMsgQtyToSend,
            int nThreadTimeout,
            bool fRunInBackground,
            bool fStartThread,
            int maxThreadStackSize)
            : this(szThreadName, eThreadPriority, ApartmentState.MTA, delMsgReady, delWdInitCallback, delWdEndCallback, delWdPingCallback, state, nMsgQtyToSend, nThreadTimeout, fRunInBackground, fStartThread, maxThreadStackSize) { }
        public TQueueMsgThread(
            string szThreadName,
			ThreadPriority	eThreadPriority,
            ApartmentState eApartmentState,
			VoidDelegate<Queue, object>  delMsgReady,
			VoidDelegate delWdInitCallback,
			VoidDelegate delWdEndCallback,
			VoidDelegate delWdPingCallback,
			Object			state,
			int				nMsgQtyToSend,
			int				nThreadTimeout,
			bool			fRunInBackground,
            bool fStartThread,
            int maxThreadStackSize)
		{
            m_szThreadName		    = szThreadName;
            m_objState              = state;
			m_nMsgQtyToSend		    = nMsgQtyToSend;
			m_nThreadTimeout	    = nThreadTimeout;

			m_delMsgReady			= delMsgReady;
			m_delWdInitCallback	    = delWdInitCallback;
			m_delWdEndCallback	    = delWdEndCallback;
			m_delWdPingCallback	    = delWdPingCallback;

			// A non-generic Queue; every change goes through m_objTransmitLock.
			m_objMessageQueue = new Queue();

            m_objTransmitLock		= new ReaderWriterLockSlim();
			m_eventMessageReady		= new AutoResetEvent(false);
			m_eventStopMessage		= new ManualResetEvent(false);
			m_eventDispose			= new ManualResetEvent(false);
            // The logger name carries the thread name, so each instance logs under its own name.
            m_objLogger             = GlobalLogManager.CreateInstanceLogger(this, "QueueMessageThread_" + m_szThreadName);

			m_eThreadPriority		= eThreadPriority;
            m_eApartmentState       = eApartmentState;
			m_fRunInBackground	    = fRunInBackground;
            m_responsivenessMonitor = new ResponsivenessMonitor(ResponsivenessExpirationAction, IsPerformanceLoggerActive);

            // With fStartThread false, the caller must call StartThread. Until then m_oThread is
            // null and queued messages only accumulate.
            if (fStartThread)
            {
                StartThread(maxThreadStackSize);
            }
		}

        /// <summary>
        /// Dispose of the object
        /// </summary>
        public void Dispose()
        {
            // -1 waits with no limit and writes a frozen-thread report every 30 seconds.
            Dispose(-1);
        }

        /// <summary>
        /// Dispose of the object
        /// </summary>
        public void Dispose(int timeout)
        {
            if (!m_fDisposed)
            {
                // fDisposing is true here, which allows the abort path when a finite timeout
                // expires.
                Dispose(true, timeout);
                GC.SuppressFinalize(this);
            }
        }

		/// <summary>
		/// Destructor of the object
		/// </summary>
		~TQueueMsgThread()
		{
			// From the finalizer the timeout is 5000 ms and no abort is tried, because fDisposing
			// is false.
			Dispose(false, 5000);
		}

        /// <summary>
        /// Dispose and wait for the thread to execute all messages.
        /// </summary>
        public void DisposeAndWait()
        {
            // No extra wait, so a report and the first dump come after 30 seconds.
            DisposeAndWait(0);
        }

        /// <summary>
        /// Dispose and wait for the thread to execute all messages.
        /// </summary>
        /// <param name="waitFreezeFactor">Time to wait in addition to the default time of 30000ms. Meaning, the more you have messages to process, the longer your need to wait.</param>
        public void DisposeAndWait(int waitFreezeFactor)
        {
            // Measures from queueing the marker to running it, which is the time needed to drain
            // everything queued before it.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            ManualResetEvent objEvent = new ManualResetEvent(false);
            // The marker is queued before m_disposing is set, because QueueMessage refuses
            // messages once disposing. Since the queue is FIFO, the marker runs after all earlier
            // messages.
            QueueMessage(new VoidDelegate(
                delegate
                {
                    try
                    {
                        sw.Stop();
                        string msg = string.Format("DisposeAndWait called for TQueueMsgThread: {0}. Total processing took: {1} milliseconds.\r\n", m_szThreadName, sw.ElapsedMilliseconds);
                        m_objLogger.Info?.Trace(msg);
                    }
                    finally
                    {
                        objEvent.Set();
                    }
                }));

            // From here on, QueueMessage rejects new messages and cancels critical items, so the
            // queue can only shrink.
            m_disposing = true;
            bool dumpGenerated = false;
            // Example: with waitFreezeFactor 10000, each wait lasts 40000 ms. Every expiry writes
            // a report, but only the first also creates a dump.
            while (!objEvent.WaitOne(waitFreezeFactor + 30000, false))
            {
                StackTrace threadStack = null;
                try
                {
                    // The thread is suspended only long enough to capture its stack; any failure
                    // leaves the report without a stack.
                    m_oThread.Suspend();
                    threadStack = new StackTrace(m_oThread, false);
                    m_oThread.Resume();
                }
                catch
                {
                    threadStack = null;
                }

                string failureReport = EventLogService.WriteInformationEntryFormat(
                     "Thread {0} ({1}) seems to be frozen.\r\n\r\n" +
                     "QueueMsgThread.DisposeAndWait(): While disposing, the QueueMsgThread is taking too long to execute all its remaining messages.\r\n" +
                     "This is usually an indication that the thread is frozen or too many messages need to be processed.\r\n\r\n" +
                     "A dump will be generated.\r\n" +
                     "{2}\r\n",
                     m_szThreadName, m_oThread.ManagedThreadId,
                     (threadStack == null) ? "NO STACK AVAILABLE" : threadStack.ToString()
                     );

                // At most one dump per call, however many waits expire.
                if (!dumpGenerated)
                {
                    MemoryDumpManager.DefaultManager.CreateDump(true);
                    dumpGenerated = true;
                }
            }

            objEvent.Close();
            // The queue has drained up to the marker; Dispose then stops the pump with no time
            // limit.
            Dispose();
        }

		/// <summary>
		/// The main implementation of the Dispose method
		/// </summary>
        /// <param name="fDisposing">True then called from Dispose, false if called from the finalizer</param>
		private void Dispose(bool fDisposing, int timeout)
		{
            // Checked before the try, so the exception reaches the caller. A pump disposing itself
            // would wait on m_eventDispose, which only the pump sets when it exits.
            if (m_oThread != null && m_oThread.ManagedThreadId == Thread.CurrentThread.ManagedThreadId)
            {
                throw new InvalidOperationException("Cannot dispose the thread from its own thread !!!");
            }

			try
			{
				if (!m_fDisposed)
				{
					// Set first, so a second call or the finalizer does nothing. It also ends the
					// pump loop at its next check.
					m_fDisposed = true;
                    m_disposing = true;
					
					try
					{
						// Wakes the pump if it is idle. A pump that is busy with a batch sees
						// m_fDisposed when its loop comes round again.
						m_eventStopMessage.Set();
						if (m_oThread == null)
						{
						    // No pump was started, so nothing will set m_eventDispose.
						}
						else if (timeout == -1)
						{
						    // Waits forever, writing an event log report every 30 seconds, but
						    // never dumps or aborts.
						    while (!m_eventDispose.WaitOne(30000, false))
						    {
						        StackTrace threadStack = null;
						        try
						        {
						            m_oThread.Suspend();
						            threadStack = new StackTrace(m_oThread, false);
						            m_oThread.Resume();
						        }
						        catch
						        {
						            threadStack = null;
						        }
						        string failureReport = EventLogService.WriteInformationEntryFormat(
						            "Thread {0} ({1}) seems to be frozen.\r\n\r\n" +     "QueueMsgThread.Dispose(): While disposing, the QueueMsgThread is taking too long to execute all its remaining messages.\r\n" +
						            "This is usually an indication that the thread is frozen or too many messages need to be processed.\r\n\r\n" +     "No dump will be generated.\r\n" +
						            "{2}\r\n",       m_szThreadName, m_oThread.ManagedThreadId,     (threadStack == null) ? "NO STACK AVAILABLE" : threadStack.ToString()       );
						    }

						}
						else if (!m_eventDispose.WaitOne(timeout, false))
						{
						    // Only an explicit Dispose aborts the thread; the finalizer path moves
						    // on after the timeout.
						    if (fDisposing)
						    {
						        // The pump catches ThreadAbortException inside its loop and calls
						        // ResetAbort. The loop then sees m_fDisposed and exits through its
						        // finally, which sets m_eventDispose.
						        m_oThread.Abort();
						        // If the pump still has not signalled after a second timeout, the
						        // wait becomes unbounded, so cleanup does not begin while the
						        // aborted pump is still running.
						        if (!m_eventDispose.WaitOne(timeout, true))
						        {
						            m_eventDispose.WaitOne();
						        }
						    }
						}
					}
					catch (ObjectDisposedException)
					{
					}

                    m_responsivenessMonitor.Dispose();

					// From here, awaiters created by SwitchToThread complete at once, because
					// IsCompleted finds no thread.
					m_oThread = null;

					// QueueMessage checks IsClosed and the flags before setting the ready event,
					// because the event is closed here.
					m_eventMessageReady.Close();
					m_eventStopMessage.Close();
					m_eventDispose.Close();

                    if (m_objTransmitLock != null)
                    {
                        m_objTransmitLock.Dispose();
                        m_objTransmitLock = null;
                    }

                    // Anything still queued is not run. Critical items are cancelled with
                    // threadDisposing true, so their awaiters report disposal; other messages are
                    // left as they are.
                    foreach (var objMessage in m_objMessageQueue)
                    {
                        var thrdWi = objMessage as ICriticalThreadWorkItem;
                        if (thrdWi != null)
                        {
                            thrdWi.CancelWorkItem(true);
                        }
                    }

					// Ping() does nothing from now on.
					m_delWdInitCallback	= null;
					m_delWdEndCallback	= null;
					m_delWdPingCallback	= null;

                    // Releases BeginDispose callers only after the events, the lock and the queue
                    // have been dealt with.
                    if(m_eventBeginDispose != null)
                        m_eventBeginDispose.Set();

                    // Close runs under m_counterLock, which creation also takes; dispose then
                    // nulls the fields for the null checks.
                    ClosePerformanceCounters();

                    DisposePerformanceCounters();

                    m_objLogger.Dispose();
				}
			}
			catch (Exception)
			{

			}
		}

        /// <summary>
        /// This function begins the underline private dispose process, and return the 
        /// corresponding wait handle. This handle can be used with the WaitXXX methods to
        /// wait on disposal event.
        /// </summary>
        public WaitHandle BeginDispose(int timeout)
        {
            // There is an edge situation wherein this method gets executed while we are 
            // enqueueing in SwitchToThread method. In that situation we would just be returning
            // null. Hence, the following could be executed on the object.
            // obj.BeginDispose().WaitOne();
            // In such case there are no guarantees of synchronous dispose.
            if (m_fDisposed || (m_eventDispose != null && m_eventDispose.WaitOne(0, false)))
                return null;
            
            // A new event for each call; the private Dispose sets it near its end.
            m_eventBeginDispose = new ManualResetEvent(false);
            // Dispose runs on its own thread, so the caller gets the handle at once. Because that
            // thread is not the worker, the worker itself can also call BeginDispose without the
            // own-thread check throwing.
            Thread thrBeginDisposeMain = new Thread(
                    delegate(object oTimeout)
                    {
                        // -1 waits without limit; a finite value can end in an abort, since this
                        // path passes fDisposing true.
                        Dispose((int)oTimeout);
                    }
                );
            thrBeginDisposeMain.Name = "QueueMsgThread.BeginDispose";
            thrBeginDisposeMain.Start(timeout);
            return m_eventBeginDispose;
        }

        /// <summary>
        /// Clears all messages in the queue.
        /// </summary>
        public void ClearQueue()
		{
            // Items are collected under the lock and cancelled after it is released, so
            // cancellation code that queues or reads the queue does not meet the held write lock.
            var criticalWorkToCancel = new List<ICriticalThreadWorkItem>();
            try
            {
                if (!m_fDisposed)
                {
                    m_objTransmitLock.EnterWriteLock();
                    try
                    {
                        foreach (var objMessage in m_objMessageQueue)
                        {
                            var thrdWi = objMessage as ICriticalThreadWorkItem;
                            if (thrdWi != null)
                            {
                                criticalWorkToCancel.Add(thrdWi);
                            }
                        }
                        // Messages that are not critical are dropped without notice.
                        m_objMessageQueue.Clear();
                    }
                    catch
                    {
                    }
                    finally
                    {
                        m_objTransmitLock.ExitWriteLock();
                    }
                }
            }
            finally
            {
                foreach (var criticalWorkItem in criticalWorkToCancel)
                {
                    // false, so awaiters report a cleared queue rather than disposal. Items the
                    // pump has already taken are no longer in the queue and are not touched here.
                    criticalWorkItem.CancelWorkItem(false);
                }
            }
		}

        /// <summary>
        /// Wait on this thread operation
        /// </summary>
        /// <param name="forceYield">If true, the method will return an awaitable even on the same thread if Wait() would be called.</param>
        public ThreadSwitchAwaitable SwitchToThread(bool forceYield = false)
        {
            // Example: on the worker with forceYield false, the await continues inline. From any
            // other thread, or with forceYield true, the awaiter is queued and the continuation
            // runs when the pump reaches it.
            return new SwitchAwaiter(this, forceYield);
        }

		/// <summary>
		/// Adds a message to queue and releases the message pump.
		/// </summary>
		/// <param name="data">Data.</param>
		public virtual void QueueMessage(Object data)
		{
            var voidDelegate = data as VoidDelegate;
            if (voidDelegate != null)
            {
                // Only plain delegates are traced, by method name; an empty thread name is logged
                // as "?".
                m_objLogger.Info?.Trace("<{1}> Queueing delegate: {0}\r\n", voidDelegate.Method.Name, string.IsNullOrEmpty(m_szThreadName) ? "?" : m_szThreadName);
            }

			// After dispose has begun, messages are refused. Critical items are cancelled with
			// threadDisposing true, so their awaiters fail instead of waiting forever.
			if (!m_fDisposed && !m_disposing)
			{
				m_objTransmitLock.EnterWriteLock();
				try
				{
					m_objMessageQueue.Enqueue(data);
				}
				catch
				{
				}
				finally
				{
					m_objTransmitLock.ExitWriteLock();
				}

                // Dispose closes this event. An ObjectDisposedException is swallowed when disposal
                // explains it and rethrown otherwise.
                if (!m_eventMessageReady.SafeWaitHandle.IsClosed && !m_disposing && !m_fDisposed)
                {
                    try
                    {
                        m_eventMessageReady.Set();
                    }
                    catch (ObjectDisposedException)
                    {
                        if (!m_disposing && !m_fDisposed)
                        {
                            throw;
                        }
                    }

                }

                // No-op until the pump has opened the counters.
                IncrementNumberOfMessagesInQueueCounter();
			}
			else
			{
                var thrdWi = data as ICriticalThreadWorkItem;
                if (thrdWi != null)
                {
                    thrdWi.CancelWorkItem(true);
                }
			}
		}

		/// <summary>
		/// Send a ping the the main message pump watchdog.
		/// </summary>
		public void Ping()
		{
			// Copied to a local, so dispose nulling the field between the check and the call
			// cannot lead to a call through null.
			VoidDelegate delWdPingCallback = m_delWdPingCallback;
            if (delWdPingCallback != null)
				delWdPingCallback();
		}

        /// <summary>
        /// Starts the worker thread. Can be called only once.
        /// </summary>
        public void StartThread()
        {
            StartThread(0);
        }

        /// <summary>
        /// Starts the worker thread with a specified max stack size. Can be called only once.
        /// </summary>
        public void StartThread(int maxStackSize)
        {
            // Negative sizes are clamped to 0, which lets the runtime use its default stack size.
            if (maxStackSize < 0)
                maxStackSize = 0;
            m_oThread = new Thread(this.ThreadMessagePump, maxStackSize);
            // Priority, background flag and apartment are set before Start, because
            // SetApartmentState throws once the thread is running.
            m_oThread.Priority = m_eThreadPriority;

            m_oThread.IsBackground = m_fRunInBackground;
            m_oThread.SetApartmentState(m_eApartmentState);
            m_oThread.Start();
        }

        /// <summary>
        /// Stops the message thread.  Must be called before disposing.
        /// </summary>
        public void StopThread()
        {
            m_eventStopMessage.Set();
            // Waits up to 10 seconds for the pump to exit. On success the dispose event is reset;
            // on timeout it is left as it is.
            if (m_eventDispose.WaitOne(10000))
                m_eventDispose.Reset();
        }

        #region Developement Menus

        [DebugMethod(DisplayName = "KillThreadMessagePump")]
        public void KillThreadMessagePump()
        {
            // Takes effect at the next idle wait. WaitAny treats -1 as infinite, so the idle pump
            // no longer wakes to ping the watchdog.
            m_nThreadTimeout = -1;
            DebugMethodContext.Output.AppendLine("KillThread called.");
        }

        #endregion

        public void ConfigureResponsivenessMonitor(ILogger logger, TimeSpan acceptableDelay)
        {
            // The monitor's expiration action writes only through this logger, and only when its
            // performance level is enabled.
            m_responsivenessLogger = logger;
            m_responsivenessMonitor.AcceptableDelay = acceptableDelay;
        }

        /// <summary>
        /// The counter is null before the pump opens it, when opening failed, and after dispose.
        /// </summary>
        private void IncrementNumberOfMessagesInQueueCounter()
        {
            if (m_numberOfMessagesInQueue != null)
            {
                m_numberOfMessagesInQueue.Increment();
            }
        }

        private void DecrementnumberOfMessagesInqueueCounter()
        {
            if (m_numberOfMessagesInQueue != null)
            {
                m_numberOfMessagesInQueue.Decrement();
            }
        }

        #endregion

        #region Internal Implementation

        private void ThreadMessagePump()
        {
            using (ThreadDiagnostic.CreateSession())
            {
                // The handler gets this private queue, not the shared one, so producers are
                // blocked only while messages are copied, never while they are handled.
                var workQueue = new Queue();
                // Critical items taken since the last sweep; ForceExecuteCriticalWorkItems empties
                // it after each batch and again in the finally.
                List<ICriticalThreadWorkItem> criticalWork = new List<ICriticalThreadWorkItem>();
                // Stop sits first, and WaitAny returns the lowest signalled index, so stop wins
                // when both events are set.
                var waitHandles = new WaitHandle[2];
                waitHandles[0] = m_eventStopMessage;
                waitHandles[1] = m_eventMessageReady;

                Thread.CurrentThread.Name = m_szThreadName;

                try
                {
                    // Opened on the worker; any failure leaves the counters null.
                    CreatePerformanceCounters();

                    // The init callback sits outside the loop's catch. An exception from it skips
                    // the loop and the End callback, but the finally still runs and sets
                    // m_eventDispose.
                    if (this.m_delWdInitCallback != null)
                    {
                        this.m_delWdInitCallback();
                    }

                    // -1 becomes 15000 here, so ThreadTimeout reads 15 seconds once the pump has
                    // started.
                    if (m_nThreadTimeout == -1)
                        m_nThreadTimeout = 15000;

                    while (!m_fDisposed)
                    {
                        try
                        {
                            // Drops anything the handler left in the previous batch.
                            workQueue.Clear();

                            //we don't need to acquire the lock if we don't have anything in the Queue. (It's Racy, but acceptable. We'll get it the next trip in the loop)
                            if (m_objMessageQueue.Count == 0)
                            {
                                // Index 0 means stop. A ready signal or WaitTimeout falls through
                                // to the ping. Because the event is auto-reset, a signal for
                                // messages already drained causes one empty pass.
                                if (WaitHandle.WaitAny(waitHandles, m_nThreadTimeout, false) == 0)
                                    break;

                                if (this.m_delWdPingCallback != null)
                                {
                                    this.m_delWdPingCallback();
                                }
                            }

                            //if it's pumping at interval of x miliseconds, then the queue can be segmented in x messages chuncks
                            if (m_nMsgQtyToSend > 0)
                            {
                                // Batched mode: takes chunks until the shared queue looks empty,
                                // and hands each chunk to the handler separately.
                                while (m_objMessageQueue.Count > 0)
                                {
                                    workQueue.Clear();
                                    m_fQueueExecuting = true;
                                    m_objTransmitLock.EnterWriteLock();
                                    try
                                    {
                                        // Example: with a batch size of 10 and 25 messages queued,
                                        // the handler receives batches of 10, 10 and 5.
                                        while (workQueue.Count < m_nMsgQtyToSend && m_objMessageQueue.Count > 0)
                                        {
                                            var workObject = m_objMessageQueue.Dequeue();
                                            var criticalWorkItem = workObject as ICriticalThreadWorkItem;
                                            if (criticalWorkItem != null)
                                            {
                                                //In this case we want to make sure that the work item is cancelled even if the thread doesn't end naturally
                                                //for those cases, we keep the interface in the criticalWork
                                                criticalWork.Add(criticalWorkItem);
                                                // The handler sees a VoidDelegate that calls
                                                // ExecuteWorkItem, so it needs no knowledge of the
                                                // interface.
                                                workObject = new VoidDelegate(criticalWorkItem.ExecuteWorkItem);
                                            }

                                            workQueue.Enqueue(workObject);
                                            DecrementnumberOfMessagesInqueueCounter();
                                        }
                                    }
                                    catch (Exception) { }
                                    finally
                                    {
                                        m_objTransmitLock.ExitWriteLock();
                                    }

                                    //This is in the while loop because there is the risk that the thread timeout could come into play that would loop the while before completing all the messages.
                                    m_responsivenessMonitor.Watch(() => m_delMsgReady(workQueue, this.m_objState));
                                    // This mode updates only the queue length counter, not the
                                    // time and rate counters.
                                    m_fQueueExecuting = false;

                                    if (this.m_delWdPingCallback != null)
                                    {
                                        this.m_delWdPingCallback();
                                    }

                                    //in order to keep the queue clear and make sure that the Cancel doesn't cancelled work thats already queued
                                    //we execute the wi here if any remain at the end of the execution. This keeps the promise that at this point
                                    //we will have the wi executed or cancelled and that it won't be accessed anymore after this point.
                                    ForceExecuteCriticalWorkItems(ref criticalWork);
                                }
                            }
                            else
                            {
                                // Whole-queue mode: every waiting message goes into one batch.
                                m_fQueueExecuting = true;
                                m_objTransmitLock.EnterWriteLock();
                                try
                                {
                                    foreach (var objMessage in m_objMessageQueue)
                                    {
                                        var workObject = objMessage;
                                        var criticalWorkItem = workObject as ICriticalThreadWorkItem;
                                        if (criticalWorkItem != null)
                                        {
                                            //In this case we want to make sure that the work item is cancelled even if the thread doesn't end naturally
                                            //for those cases, we keep the interface in the criticalWork
                                            criticalWork.Add(criticalWorkItem);
                                            workObject = new VoidDelegate(criticalWorkItem.ExecuteWorkItem);
                                        }

                                        workQueue.Enqueue(workObject);
                                        DecrementnumberOfMessagesInqueueCounter();
                                    }

                                    // Cleared once, under the same lock as the copy, so no message
                                    // can arrive between copying and clearing.
                                    m_objMessageQueue.Clear();
                                }
                                catch (Exception) { }
                                finally
                                {
                                    m_objTransmitLock.ExitWriteLock();
                                }

                                var queueMessageCounter = workQueue.Count; //this is needed because the queue will be emptied by the user
                                if (workQueue.Count > 0)
                                {
                                    // The average timer is started before the handler and
                                    // incremented once after it, so it counts batches. The rate
                                    // counter grows by the batch size, so 5 messages add 5
                                    // processed.
                                    if (m_avgTimePerMessage != null)
                                    {
                                        m_avgTimePerMessage.ResetAndStartStopwatch();
                                    }

                                    m_responsivenessMonitor.Watch(() => m_delMsgReady(workQueue, this.m_objState));

                                    if (m_avgTimePerMessage != null && m_numberOfMessagePerSecond != null)
                                    {
                                        m_avgTimePerMessage.Increment();
                                        m_numberOfMessagePerSecond.IncrementBy(queueMessageCounter);
                                    }


                                    if (this.m_delWdPingCallback != null)
                                    {
                                        this.m_delWdPingCallback();
                                    }
                                }

                                m_fQueueExecuting = false;

                                // Runs even after an empty pass; it returns early when nothing is
                                // tracked.
                                ForceExecuteCriticalWorkItems(ref criticalWork);
                            }
                        }
                        catch (ThreadAbortException)
                        {
                            // ResetAbort keeps the thread alive so the loop can recheck
                            // m_fDisposed. After an abort from Dispose the flag is already set, so
                            // the loop ends and the finally still runs.
                            Thread.ResetAbort();
                        }
                        catch (Exception e)
                        {
                            // The exception is logged and the loop goes on. Critical items of the
                            // failed batch stay in criticalWork until the next sweep.
                            m_objLogger.TraceError(e);
                        }

                    }

                    try
                    {
                        // Errors from the End callback are ignored so the finally still signals
                        // disposal.
                        if (this.m_delWdEndCallback != null)
                        {
                            this.m_delWdEndCallback();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                finally
                {
                    // Runs even when the pump exits through an exception, so no tracked critical
                    // item is left unresolved. The dispose event is set last, which releases
                    // Dispose and StopThread.
                    ForceExecuteCriticalWorkItems(ref criticalWork);
                    if (m_eventDispose != null)
                    {
                        m_eventDispose.Set();
                    }
                }
            }
        }

        /// <summary>
        /// Cancels every tracked item with threadDisposing false, so any item the handler did not
        /// run fails as a cleared queue instead of waiting. An exception from one item does not
        /// stop the rest.
        /// </summary>
        private void ForceExecuteCriticalWorkItems(ref List<ICriticalThreadWorkItem> criticalWorkItems)
        {
            //we don't lock here, since we modify only the criticalWorkItem and this is only modified by the thread pump
            if (criticalWorkItems.Count == 0)
                return;

            foreach (var workItem in criticalWorkItems)
            {
                try
                {
                    workItem.CancelWorkItem(false);
                }
                catch (Exception) { }
            }

            // ref lets a grown list be replaced by a new one with capacity 16, so its large buffer
            // is released; smaller lists are only cleared. Example: after a batch of 100 critical
            // items, the next list starts at capacity 16.
            if (criticalWorkItems.Capacity > 16)
            {
                criticalWorkItems = new List<ICriticalThreadWorkItem>(16);
            }
            else
            {
                criticalWorkItems.Clear();
            }
        }

        private void CreatePerformanceCounters()
        {
            try
            {
                lock (m_counterLock)
                {
                    // The instance name is the process main module name, a dot, and the thread
                    // name, formatted with the invariant culture.
                    var instanceName = String.Format(CultureInfo.InvariantCulture, "{0}.{1}", Process.GetCurrentProcess().MainModule.ModuleName, m_szThreadName);
                    m_numberOfMessagesInQueue = QueuedMessages.Open<NumberOfPerformanceCounter>(instanceName);
                    // The queue length counter restarts at zero when the pump opens it.
                    m_numberOfMessagesInQueue.Reset();

                    m_numberOfMessagePerSecond = ProcessedMessages.Open<RateOfCountsPerSecondPerformanceCounter>(instanceName);

                    m_avgTimePerMessage = AverageProcessingTime.Open<AverageTimer32PerformanceCounter>(instanceName);
                }
            }
            catch (ThreadAbortException)
            {
                //ignore performance counters and die !
            }
            catch (Exception)
            {
                // don't worry about any other exceptions, we'll just go without the counters.
            }
        }

        private void ClosePerformanceCounters()
        {
            // Shares the lock with creation, so closing never overlaps with the worker opening the
            // counters.
            lock (m_counterLock)
            {
                if (m_numberOfMessagesInQueue != null)
                {
                    m_numberOfMessagesInQueue.Close();
                }

                if (m_numberOfMessagePerSecond != null)
                {
                    m_numberOfMessagePerSecond.Close();
                }

                if (m_avgTimePerMessage != null)
                {
                    m_avgTimePerMessage.Close();
                }
            }
        }

        /// <summary>
        /// Each field is nulled after disposal, so the null checks in the pump and in the helpers
        /// skip it.
        /// </summary>
        private void DisposePerformanceCounters()
        {
            if (m_numberOfMessagesInQueue != null)
            {
                m_numberOfMessagesInQueue.Dispose();
                m_numberOfMessagesInQueue = null;
            }

            if (m_numberOfMessagePerSecond != null)
            {
                m_numberOfMessagePerSecond.Dispose();
                m_numberOfMessagePerSecond = null;
            }

            if (m_avgTimePerMessage != null)
            {
                m_avgTimePerMessage.Dispose();
                m_avgTimePerMessage = null;
            }
        }

        private void ResponsivenessExpirationAction()
        {
            // Called by the monitor when a watched handler call takes too long. It writes the
            // worker's name and current stack at the performance level of the responsiveness
            // logger, and writes nothing when no logger is set.
            m_responsivenessLogger?.Performance?.Trace(string.Format("A slowdown was detected on thread {0}{1}Stack:{2}{3}", m_oThread.Name, Environment.NewLine, Environment.NewLine, m_oThread.GetStackTrace()));
        }

        private bool IsPerformanceLoggerActive()
        {
            // Comparing with true turns a null logger into false.
            return m_responsivenessLogger?.IsPerformanceEnabled == true;
        }

        #endregion
    }
}
