using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Lantedor.Concurrency
{
    /// <summary>
    /// A batcher's job is to group items together.
    /// </summary>
    /// <typeparam name="T">The type of the items being batched.</typeparam>
    /// <remarks>
    /// By default, items which are pushed into the Batcher will be passed through without batching them.
    /// However, if two Batche items are pushed into the batcher before the batching delay, the batcher will
    /// enter batch mode where Batch items will be accumulated and periodically passed on via the 'onBatch' delegate.
    /// Batch mode will be exited if there has been no push for a period of 'batchModeDelay'.
    /// Batch mode will also be exited after 'batchModeExpiration' since the first item that entered batch mode.
    /// This allows accumulations of items if they are pushed slightly further appart without having to wait
    /// for an arbitrary amount of time.
    /// </remarks>
    public class Batcher<T> : Disposable
    {
        private readonly Action<T[]> m_onBatch;
        private DateTime m_lastPushTimestamp;
        private DateTime m_batchStartTimestamp;
        private List<T> m_batch;
        private Timer m_timer;
        private bool m_isInBatchMode;
        private readonly TimeSpan m_batchModeDelay;
        private readonly TimeSpan m_batchModeExpiration;
        private readonly int m_maximumBatchSize;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="onBatch">The delegate to invoke to push a batch of items out of the batcher.</param>
        /// <param name="batchModeDelay">The amount of time after two pushes
        /// in which follow-up pushes will force batch mode.</param>
        /// <param name="batchModeExpiration">The maximum amount of time to wait in batch mode.</param>
        /// <param name="maximumBatchSize">The maximum size of a batch.</param>
        public Batcher(Action<T[]> onBatch, TimeSpan batchModeDelay, TimeSpan batchModeExpiration, int maximumBatchSize)
        {
            if (onBatch == null)
            {
                throw new ArgumentNullException("onBatch");
            }
            if (batchModeDelay <= TimeSpan.Zero)
            {
                throw new ArgumentException("Value must be greater than zero.", "batchModeDelay");
            }
            if (batchModeExpiration <= TimeSpan.Zero)
            {
                throw new ArgumentException("Value must be greater than zero.", "batchModeExpiration");
            }
            if (batchModeDelay >= batchModeExpiration)
            {
                throw new ArgumentException("'batchModeDelay' must be smaller than 'batchModeExpiration.", "batchModeDelay");
            }
            if (maximumBatchSize <= -1)
            {
                throw new ArgumentException("Value must be greater than -1.", "maximumBatchSize");
            }

            m_onBatch = onBatch;
            m_lastPushTimestamp = DateTime.MinValue;
            m_batch = new List<T>();
            m_timer = new Timer(OnTimerExpired);
            m_batchModeDelay = batchModeDelay;
            m_batchModeExpiration = batchModeExpiration;
            m_maximumBatchSize = maximumBatchSize;
        }

        /// <summary>
        /// Pushes the given item into the batcher.
        /// </summary>
        /// <param name="item">The item to push into the batcher.</param>
        public void Push(T item)
        {
            lock (this)
            {
                if (m_isInBatchMode)
                {
                    PushWhenInBatchMode(item);
                }
                else
                {
                    PushWhenNotInBatchMode(item);
                }
            }
        }

        /// <summary>
        /// Pushes the given item into the batcher when it is in batch mode.
        /// </summary>
        /// <param name="item">The item to push into the batcher.</param>
        private void PushWhenInBatchMode(T item)
        {
            var now = DateTime.UtcNow;
            var timeSinceBatchMode = now - m_batchStartTimestamp;
            m_batch.Add(item);
            m_lastPushTimestamp = now;
            if (m_batch.Count >= m_maximumBatchSize || timeSinceBatchMode >= m_batchModeExpiration)
            {
                ExitBatchMode();
            }
        }

        /// <summary>
        /// Pushes the given item into the batcher when it's not in batch mode.
        /// </summary>
        /// <param name="item">The item to push into the batcher.</param>
        private void PushWhenNotInBatchMode(T item)
        {
            var now = DateTime.UtcNow;
            var timeSinceLastPush = now - m_lastPushTimestamp;
            if (timeSinceLastPush < m_batchModeDelay)
            {
                // Entering batch mode because the last item was pushed within the batch mode delay.
                m_batch.Add(item);
                m_batchStartTimestamp = now;
                EnterBatchMode();
            }
            else
            {
                // Accepting the item and pushing it outside of batch mode.
                m_onBatch(new T[] {item});
            }
            m_lastPushTimestamp = now;
        }

        /// <summary>
        /// Invoked when a timer has expired.
        /// </summary>
        /// <param name="state">Ignored.</param>
        private void OnTimerExpired(object state)
        {
            lock (this)
            {
                var timeSinceLastPush = DateTime.UtcNow - m_lastPushTimestamp;
                if (timeSinceLastPush > m_batchModeDelay)
                {
                    ExitBatchMode();
                }
            }
        }

        /// <summary>
        /// Enters batch mode.
        /// </summary>
        private void EnterBatchMode()
        {
            m_isInBatchMode = true;
            m_timer.Change((int)m_batchModeDelay.TotalMilliseconds, (int)m_batchModeDelay.TotalMilliseconds);
        }

        /// <summary>
        /// Exits the batch mode.
        /// </summary>
        private void ExitBatchMode()
        {
            if (m_isInBatchMode)
            {
                m_timer.Change(Timeout.Infinite, Timeout.Infinite);
                m_isInBatchMode = false;

                if (m_batch.Count > 0)
                {
                    m_onBatch(m_batch.ToArray());
                    m_batch.Clear();
                }
            }
        }

        /// <summary>
        /// When the object is disposed.
        /// </summary>
        protected override void OnDispose()
        {
            lock (this)
            {
                ExitBatchMode();
            }
            m_timer.Dispose();

            base.OnDispose();
        }
    }
}
