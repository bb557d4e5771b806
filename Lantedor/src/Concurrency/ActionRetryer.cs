using Lantedor.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Lantedor.Concurrency
{
    /// <summary>
    /// Alows you to retry a specific action periodically if it fails during a specified time
    /// </summary>
    public class ActionRetryer : Disposable
    {
        #region Events

        /// <summary>
        /// Occurs when the retry attempts have been exhausted and the action has previously failed
        /// </summary>
        public event EventHandler<ActionFailureEventArgs> Failure;

        #endregion

        #region Declarations

        private readonly WorkScheduler m_retryScheduler;
        private readonly Queue<ActionRetryerItem> m_actionQueue = new Queue<ActionRetryerItem>();
        private readonly TimeSpan m_retryDelay;
        private readonly TimeSpan m_timeout;
        private readonly int m_maxData;
        private DateTime m_failureTime;
        private int m_totalDataSize;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ActionRetryer"/> class
        /// </summary>
        /// <param name="retryDelay">The retry delay.</param>
        /// <param name="timeout">The timeout.</param>
        /// <param name="maxData">The max data.</param>
        public ActionRetryer(TimeSpan retryDelay, TimeSpan timeout, int maxData)
        {
            if (timeout == TimeSpan.Zero)
                timeout = TimeSpan.MaxValue;
            m_retryDelay = retryDelay;
            m_timeout = timeout;
            m_maxData = maxData;
            m_retryScheduler = new WorkScheduler();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the last exception that occurred while executing the action.
        /// </summary>
        /// <value>
        /// The last exception.
        /// </value>
        public Exception LastException { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Executes the specified action.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <param name="dataSize">The size of the data sent to the server.</param>
        /// <returns>True if the action has been executed without throwing an exception; false otherwise.</returns>
        public bool Execute(Action action, int dataSize)
        {
            Exception exception = null;
            lock (this)
            {
                if (IsDisposed)
                    return false;
                if (m_actionQueue.Count > 0)
                {
                    this.QueueAction(action, dataSize);
                    return false;
                }
            }
            try
            {
                action();
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            if (exception != null)
            {
                lock (this)
                {
                    if (IsDisposed)
                        return false;
                    LastException = exception;
                    if (m_actionQueue.Count == 0)
                        m_failureTime = DateTime.UtcNow;
                    QueueAction(action, dataSize);
                }
            }
            return exception == null;
        }

        private void QueueAction(Action action, int dataSize)
        {
            m_totalDataSize += dataSize;
            if (m_totalDataSize > m_maxData)
            {
                Failure.RaiseWithExceptionHandling(this, new ActionFailureEventArgs(LastException));
                Dispose();
            }
            else
            {
                ActionRetryerItem retryerItem = new ActionRetryerItem()
                {
                    Action = action,
                    DataSize = dataSize
                };
                m_actionQueue.Enqueue(retryerItem);
                if (m_actionQueue.Count != 1)
                    return;
                ScheduleRetry();
            }
        }

        private void ScheduleRetry()
        {
            m_retryScheduler.QueueWorkItem(delegate
            {
                lock (this)
                {
                    if (IsDisposed)
                        return;
                    if (DateTime.UtcNow - this.m_failureTime > m_timeout)
                    {
                        this.Failure.RaiseWithExceptionHandling(this, new ActionFailureEventArgs(LastException));
                        this.m_actionQueue.Clear();
                        this.m_totalDataSize = 0;
                    }
                    else
                    {
                        while (this.m_actionQueue.Count > 0)
                        {
                            ActionRetryerItem actionRetryerItem = this.m_actionQueue.Peek();
                            try
                            {
                                actionRetryerItem.Action();
                            }
                            catch (Exception ex)
                            {
                                this.LastException = ex;
                                this.ScheduleRetry();
                                return;
                            }
                            this.m_totalDataSize -= actionRetryerItem.DataSize;
                            this.m_actionQueue.Dequeue();
                        }
                    }
                }
            }, (int)m_retryDelay.TotalMilliseconds);
        }

        protected override void OnDispose()
        {
            m_retryScheduler.Dispose();
            base.OnDispose();
        }
        #endregion

        #region Private Classes

        private class ActionRetryerItem
        {
            public Action Action { get; set; }
            public int DataSize { get; set; }
        }

        #endregion
    }

    /// <summary>
    /// Event arguments for the <see cref="ActionRetryer.Failure" /> event
    /// </summary>
    public class ActionFailureEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the last exception.
        /// </summary>
        /// <value>
        /// The last exception.
        /// </value>
        public Exception LastException { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ActionFailureEventArgs"/> class.
        /// </summary>
        /// <param name="exception">The exception.</param>
        public ActionFailureEventArgs(Exception exception)
        {
            LastException = exception;
        }
    }
}
