/*
 * Turns pushed items into batches and hands each batch to one waiting consumer. The internal
 * batcher calls OnBatchReady whenever a batch fires, and that callback queues the batch together
 * with its completion token. A consumer running GetNextBatchCallflow dequeues one entry, waits
 * until a batch is there, completes the batch and returns it as the callflow result. Dispose and
 * DisposeAndFlushCallflow both shut the batcher down first and then cancel every consumer still
 * waiting, so each of those consumers ends with an ObjectDisposedException.
 */
using Lantedor.Diagnostics;
using Lantedor.Threading;
using System;
using System.Collections.Generic;

namespace Lantedor.Concurrency
{
    /// <summary>
    /// This class implements the Pull model for an input queue with batching.
    /// In this class, when the batch is ready to be consumed, it can be queried using the Callflow method "GetNextBatchCallflow".
    /// If multiple consumers are waiting for a batch, they will be satisfied in order. If a batch cannot satisfy everyone,
    /// pending awaiters will be kept in the queue until another batch is ready.
    /// <br/>
    /// The batch is returned as the result of the Callflow. The batch is marked as completed
    /// (<see cref="BatchCompletion.CompleteBatch"/>) as soon as it is handed to the caller.
    /// </summary>
    /// <typeparam name="T">Type of the items to batch</typeparam>
    public class PullBatcher<T> : IDisposable
    {
        #region Private Members

        /// <summary>
        /// Internal batcher
        /// </summary>
        private Batcher2<T> m_batcher;

        /// <summary>
        /// Queue of batches ready to be consumed
        /// </summary>
        private CallflowQueue<BatchItem> m_batchQueue;

        #endregion

        #region Public Properties

        /// <summary>Delay the batch after 1 item has been pushed</summary>
        public TimeSpan BatchDelay
        {
            get { return m_batcher.BatchDelay; }
            set { m_batcher.BatchDelay = value; }
        }

        /// <summary>Maximum rate at which batches are fired</summary>
        public TimeSpan MaxBatchRate
        {
            get { return m_batcher.MaxBatchRate; }
            set { m_batcher.MaxBatchRate = value; }
        }

        /// <summary>Maximum size of a batch. Batches will be split in size to honor this setting</summary>
        public int MaxBatchSize
        {
            get { return m_batcher.MaxBatchSize; }
            set { m_batcher.MaxBatchSize = value; }
        }

        /// <summary>Number of items in the batcher pending their batch to complete</summary>
        public int QueueCount
        {
            get { return m_batcher.QueueCount; }
        }

        #endregion

        /// <summary>
        /// Default constructor
        /// </summary>
        public PullBatcher()
        {
            // OnBatchReady is the only route from the batcher to consumers, so every batch the
            // batcher fires ends up in m_batchQueue.
            m_batcher = new Batcher2<T>(OnBatchReady);
            m_batcher.PushInvoker = ActionInvoker.Inline;
            m_batchQueue = new CallflowQueue<BatchItem>(true);
        }

        #region Public Methods

        /// <summary>
        /// Pushes a new item in the queue
        /// </summary>
        /// <param name="item">Item that waits to be batched</param>
        public void Push(T item)
        {
            m_batcher.Push(item);
        }

        /// <summary>
        /// Pushes a new item in the queue
        /// </summary>
        /// <param name="items">Items that wait to be batched</param>
        public void Push(T[] items)
        {
            m_batcher.Push(items);
        }

        /// <summary>
        /// Pushes a new item in the queue
        /// </summary>
        /// <param name="items">Items that wait to be batched</param>
        public void Push(IEnumerable<T> items)
        {
            m_batcher.Push(items);
        }

        /// <summary>
        /// A consumer waits on its own dequeued continuation, so several consumers can wait at once
        /// and each one receives a whole batch, never a shared one.
        /// </summary>
        public IEnumerator<IContinuation> GetNextBatchCallflow()
        {
            // The batcher is only started here, by the first consumer. The Started check keeps
            // later calls from starting it again.
            if(!m_batcher.Started)
            {
                m_batcher.Start();
            }
            QueueItemContinuation<BatchItem> item = m_batchQueue.Dequeue();
            yield return item;
            // The continuation is cancelled only when the disposal path clears the queue. In that
            // case there is no batch value to read.
            if (item.IsCancelled)
            {
                yield return CallFlowReturn.FromException(new ObjectDisposedException("PullBatcher disposed."));
            }
            // The batch is completed before the result is returned. From the batcher's point of
            // view, handing the batch to the consumer is the same as consuming it.
            item.Value.Completion.CompleteBatch();
            yield return new CallFlowReturn(item.Value.Batch);
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Pairs the batch with the completion token the batcher passed in, so the consumer that
        /// dequeues it can call CompleteBatch later.
        /// </summary>
        private void OnBatchReady(T[] batch, BatchCompletion completion)
        {
            m_batchQueue.Enqueue(new BatchItem(batch, completion));
        }

        #endregion

        #region IDisposable Implementation

        public void Dispose()
        {
            m_batcher.Dispose();
            // Waiters are cancelled only after the batcher has been disposed, and the cancelling
            // runs as a thread-pool work item rather than on the disposing thread.
            ActionInvoker.ThreadPool.Invoke(m_batchQueue.ClearAndCancelWaitingContinuations);
        }

        /// <summary>
        /// Waits for the batcher's own flush-and-dispose callflow, which is bounded by timeout.
        /// Only after that are the waiting consumers cancelled, so any batch flushed in the
        /// meantime can still reach a waiter.
        /// </summary>
        public IEnumerator<IContinuation> DisposeAndFlushCallflow(TimeSpan timeout)
        {
            var dispose = Callflow.CreateContinuation(m_batcher.DisposeAndFlushCallflow(timeout));
            yield return dispose; // especially on dispose, batch can time out... so ignore exceptions

            ActionInvoker.ThreadPool.Invoke(m_batchQueue.ClearAndCancelWaitingContinuations);
        }

        #endregion

        #region BatchItem Struct

        /// <summary>
        /// Holds a fired batch together with the token the consumer uses to mark it completed.
        /// </summary>
        private struct BatchItem
        {
            #region Public Members

            public T[] Batch;
            public BatchCompletion Completion;

            #endregion

            #region Constructor

            public BatchItem(T[] batch, BatchCompletion completion)
            {
                Batch = batch;
                Completion = completion;
            }

            #endregion
        }

        #endregion
    }
}
