/*
 * Keeps two live feed buffers so a writer can fill one while a reader holds the other. A producer
 * calls WriteToBackBuffer, which copies image feeds into the back buffer under a lock and then
 * signals BackBufferUpdated. A consumer waits on that handle, calls SwapBuffers to exchange the
 * two buffers, and reads the one returned. Both buffers come from the pool given to the
 * constructor and are disposed with the chain.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Imaging
{
    /// <summary>
    /// This class offers a container holding two buffers, one public and one private and allowing to
    /// swap those buffers in an asynchronous mode combined to a file copy in RAM straight from a source
    /// to the private buffer and locking the public buffer for reading only.
    /// </summary>
    public sealed class SwapChain : IDisposable
    {
        #region Private Fields

        /// <summary>
        /// Auto-reset, so each Set releases a single waiting thread and the signal then clears
        /// itself; several writes before a wait collapse into one wake-up.
        /// </summary>
        private readonly AutoResetEvent m_backBufferUpdatedEvent;
        /// <summary>
        /// Guards the back-buffer reference and the copy into it, so a swap cannot happen in the
        /// middle of a write.
        /// </summary>
        private readonly object m_backBufferSyncRoot = new object();

        private LiveFeedBuffer m_backBuffer;
        private bool m_disposed;
        private LiveFeedBuffer m_frontBuffer;

        #endregion

        #region Public Properties

        /// <summary>
        /// Fired when the back buffer is updated.
        /// </summary>
        public WaitHandle BackBufferUpdated
        {
            // Every public member checks disposal first, so any use after Dispose throws
            // ObjectDisposedException.
            get
            {
                ValidateInstance();

                return m_backBufferUpdatedEvent;
            }
        }

        #endregion

        /// <summary>
        /// Constructor of SwappChain.
        /// </summary>
        /// <param name="liveFeedBufferPool">The livefeed buffer pool.</param>
        public SwapChain(LiveFeedBufferPool liveFeedBufferPool)
        {
            m_backBuffer = liveFeedBufferPool.Get();
            m_frontBuffer = liveFeedBufferPool.Get();
            m_backBufferUpdatedEvent = new AutoResetEvent(false);
        }

        #region IDisposable Implementation

        /// <summary>
        /// Frees the memory used by the SwapChain.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the public buffer so it can be read.
        /// </summary>
        /// <returns>A public buffer.</returns>
        public ILiveFeedBuffer SwapBuffers()
        {
            ValidateInstance();

            lock (m_backBufferSyncRoot)
            {
                // After the exchange, the buffer just written becomes the front buffer returned to
                // the caller, and the next write fills the old front buffer.
                LiveFeedBuffer buffer = m_backBuffer;
                m_backBuffer = m_frontBuffer;

                m_frontBuffer = buffer;
            }

            return m_frontBuffer;
        }

        /// <summary>
        /// Writes in the back buffer.
        /// </summary>
        /// <param name="imageFeedInfos">The list of images that contains the stream to be copied.</param>
        public void WriteToBackBuffer(List<ImageFeedInfo> imageFeedInfos)
        {
            ValidateInstance();

            if (imageFeedInfos == null)
                throw new ArgumentNullException("imageFeedInfos");

            lock (m_backBufferSyncRoot)
            {
                ValidateInstance();

                LiveFeedBuffer streamBuffer = m_backBuffer;

                streamBuffer.CopyToBuffer(imageFeedInfos);

                // Signalled after the copy completes, so a woken reader swaps in
                // a fully written buffer.
                m_backBufferUpdatedEvent.Set();
            }
        }

        #endregion

        #region Private Methods

        private void Dispose(bool disposing)
        {
            if (m_disposed)
                return;

            // Marked before anything is released, so a second Dispose call returns at once.
            m_disposed = true;

            if (!disposing)
                return;

            lock (m_backBufferSyncRoot)
            {
                // Setting the event before disposing it wakes any thread still waiting on
                // BackBufferUpdated.
                m_backBufferUpdatedEvent.Set();
                m_backBufferUpdatedEvent.Dispose();

                m_backBuffer.Dispose();
                m_frontBuffer.Dispose();
            }
        }

        private void ValidateInstance()
        {
            if (m_disposed)
                throw new ObjectDisposedException("SwapChain has been disposed.");
        }

        #endregion
    }
}
