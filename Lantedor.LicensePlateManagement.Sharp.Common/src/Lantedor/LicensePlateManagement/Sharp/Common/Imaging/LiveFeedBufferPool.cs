/*
 * Keeps released LiveFeedBuffer instances in a queue and hands them out again, creating a new one
 * only when the queue is empty, so their image arrays are reused across frames. A buffer obtained
 * from Get comes back through its own Dispose, which calls Release. All queue access happens under
 * one lock, so Get and Release keep the queue consistent when called from different threads.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Imaging
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Pool of <see cref="LiveFeedBuffer" />.
    /// </summary>
    /// <remarks>Buffers are created on demand and reused once released.
    /// Each buffer holds <see cref="Entities.ImageFeedInfo"/> and its images.
    /// </remarks>
    public sealed class LiveFeedBufferPool : IDisposable
    {
        /// <summary>
        /// Buffers available for reuse.
        /// </summary>
        private readonly Queue<LiveFeedBuffer> m_poolBuffers;

        /// <summary>
        /// Guards m_poolBuffers; the queue is only read or changed inside this lock.
        /// </summary>
        private readonly object m_poolBuffersSyncRoot = new object();

        private bool m_disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="LiveFeedBufferPool" /> class.
        /// </summary>
        public LiveFeedBufferPool()
        {
            m_poolBuffers = new Queue<LiveFeedBuffer>();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }

            m_disposed = true;

            if (!disposing)
            {
                return;
            }

            lock (m_poolBuffersSyncRoot)
            {
                // Dropping the queued buffers lets their arrays be collected. Buffers still held
                // by callers are not tracked, and they are ignored when released later.
                m_poolBuffers.Clear();
            }
        }

        /// <summary>
        /// Request an instance of <see cref="LiveFeedBuffer" />.
        /// </summary>
        /// <returns>An available buffer.</returns>
        public LiveFeedBuffer Get()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException("No liveFeedBuffer can be created since the pool has been disposed.");
            }

            lock (m_poolBuffersSyncRoot)
            {
                if (m_poolBuffers.Count == 0)
                {
                    // The new buffer is created with this pool as its owner, so disposing it later
                    // returns it here.
                    m_poolBuffers.Enqueue(new LiveFeedBuffer(this));
                }

                return m_poolBuffers.Dequeue();
            }
        }

        /// <summary>
        /// Releases a live feed buffer object back to the pool.
        /// </summary>
        /// <param name="liveFeedBuffer">The live feed buffer to release</param>
        internal void Release(LiveFeedBuffer liveFeedBuffer)
        {
            // After disposal, released buffers are not kept.
            if (m_disposed)
            {
                return;
            }

            lock (m_poolBuffersSyncRoot)
            {
                m_poolBuffers.Enqueue(liveFeedBuffer);
            }
        }
    }
}
