/*
 * Wraps one media buffer as event data and counts references to it so several receivers can share
 * it. The buffer's own Release runs once, when the last holder calls Release.
 */
namespace Lantedor.MediaServer
{
    using Lantedor.Memory;
    using System;

    public class MediaSourceArgs : EventArgs, IReferencableData
    {
        private bool m_isDisposed;

        public IMediaBuffer Buffer { get; set; }

        private object m_lock = new object();

        /// <summary>
        /// Starts at one for the creator; each AddRef adds a holder, and Release must be called
        /// once for every holder.
        /// </summary>
        private int m_referenceCount = 1;

        public int ReferenceCount
        {
            get { return m_referenceCount; }
        }

        /// <summary>Initializes a new instance of the <see cref="MediaSourceArgs"/> class.</summary>
        /// <param name="buffer">Buffer to work with.</param>
        public MediaSourceArgs(IMediaBuffer buffer)
        {
            this.Buffer = buffer;
        }

        /// <summary>Releases used resources.</summary>
        protected void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit dispose passes true and releases the buffer; the finalizer passes
        /// false, so the buffer is not touched then.
        /// </summary>
        private void Dispose(bool isDisposing)
        {
            if (!this.m_isDisposed)
            {
                if (isDisposing)
                {
                    if (this.Buffer != null)
                    {
                        this.Buffer.Release();
                        this.Buffer = null;
                    }
                }
                this.m_isDisposed = true;
            }
        }

        ~MediaSourceArgs()
        {
            this.Dispose(false);
        }

        /// <summary>Add new reference.</summary>
        public void AddRef()
        {
            lock (this.m_lock)
            {
                this.m_referenceCount++;
            }
        }

        /// <summary>Release a reference on the data.</summary>
        public void Release()
        {
            lock (this.m_lock)
            {
                // Reaching zero disposes while still holding the lock, so a concurrent AddRef or
                // Release waits until the buffer has been released.
                if (--this.m_referenceCount == 0)
                {
                    Dispose();
                }
            }
        }
    }
}
