namespace Lantedor.Concurrency
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;

    /// <summary>
    /// A continuation for queue items.
    /// </summary>
    public class QueueItemContinuation<T> : Continuation
    {
        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        public T Value { get; internal set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance has been cancelled.
        /// </summary>
        public bool IsCancelled { get; internal set; }
    }

    /// <summary>Callflow compatible queue</summary>
    public class CallflowQueue<T> : IReadOnlyCollection<T>
    {
        #region Private member variables
        private readonly bool m_executeCallflowOnCurrentContext;
        /// <summary>
        /// Basic queue of items
        /// </summary>
        private readonly Queue<T> m_queue = new Queue<T>();

        /// <summary>
        /// List of queue item continuations waiting
        /// </summary>
        private readonly Queue<QueueItemContinuation<T>> m_waitingContinuations = new Queue<QueueItemContinuation<T>>();

        /// <summary>
        /// Tells that the queue is empty
        /// </summary>
        private CallflowWaitHandle m_emptySignal;
        #endregion

        /// <summary>Initializes a new instance of the <see cref="CallflowQueue{T}"/> class.</summary>
        public CallflowQueue() : this(false)
        {
        }

        internal CallflowQueue(bool executeCallflowOnCurrentContext)
        {
            m_executeCallflowOnCurrentContext = executeCallflowOnCurrentContext;
            this.m_emptySignal = new CallflowWaitHandle(true, executeCallflowOnCurrentContext);
        }

        #region Public methods
        /// <summary>
        /// Gets the number of items currently in the queue.
        /// </summary>
        /// <value>
        /// The count.
        /// </value>
        public int Count
        {
            get
            {
                lock (m_queue)
                {
                    return m_queue.Count;
                }
            }
        }

        /// <summary>Adds an entry to the queue.</summary>
        /// <param name="item">item to enqueue.</param>
        public void Enqueue(T item)
        {
            lock (m_queue)
            {
                if (m_waitingContinuations.Count > 0)
                {
                    var continuation = m_waitingContinuations.Dequeue();
                    continuation.Value = item;

                    ExecuteCallback(continuation);
                }
                else
                {
                    m_queue.Enqueue(item);
                }
            }
        }

        private void ExecuteCallback(QueueItemContinuation<T> continuation)
        {
            if (m_executeCallflowOnCurrentContext)
            {
                UnhandledException.TryCatch(continuation.Callback);
            }
            else
            {
                ThreadPool.QueueUserWorkItem(_ => UnhandledException.TryCatch(continuation.Callback));
            }
        }

        /// <summary>
        /// Wait for and dequeue an entry from the queue.  If an entry is present the call will exit as quickly as possible.
        /// </summary>
        /// <returns>A item from the queue.</returns>
        public QueueItemContinuation<T> Dequeue()
        {
            QueueItemContinuation<T> continuation;
            var queueIsEmpty = false;
            lock (m_queue)
            {
                continuation = new QueueItemContinuation<T>();
                if (m_queue.Count > 0)
                {
                    continuation.Value = m_queue.Dequeue();
                    continuation.Callback();
                    if (m_queue.Count == 0)
                    {
                        queueIsEmpty = true;
                    }
                }
                else
                {
                    m_waitingContinuations.Enqueue(continuation);
                }
            }

            if (queueIsEmpty)
            {
                m_emptySignal.Set();
            }

            return continuation;
        }

        /// <summary>
        /// Clears this queue and cancels all waiting continuations.
        /// </summary>
        public void ClearAndCancelWaitingContinuations()
        {
            QueueItemContinuation<T>[] waitingContinuations;

            lock (m_queue)
            {
                m_queue.Clear();

                waitingContinuations = m_waitingContinuations.ToArray();
                m_waitingContinuations.Clear();
            }

            m_emptySignal.Set();

            foreach (var continuation in waitingContinuations)
            {
                var c = continuation;
                c.IsCancelled = true;
                ExecuteCallback(c);
            }
        }

        /// <summary>
        /// Waits until the queue is empty or returns immediately if it is already empty.
        /// </summary>
        public IEnumerator<IContinuation> WaitForEmptyQueue()
        {
            bool queueIsNotEmpty = false;
            lock (m_queue)
            {
                if (m_queue.Count > 0)
                {
                    m_emptySignal.Reset();
                    queueIsNotEmpty = true;
                }
            }

            if (queueIsNotEmpty)
            {
                yield return m_emptySignal.Wait();
            }
        }

        /// <summary>
        /// Enumerates over the queue content.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Collections.Generic.IEnumerator`1" /> for that collection.
        /// </returns>
        public IEnumerator<T> GetEnumerator()
        {
            lock (m_queue)
            {
                return new List<T>(m_queue).GetEnumerator();
            }
        }

        /// <summary>
        /// Enumerates over the queue collection.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Collections.IEnumerator" /> for that collection.
        /// </returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion
    }
}
