/*
 * Base for every media output: it keeps a reference count that starts at 1 for the creator,
 * defines identity solely by UniqueId so outputs with equal ids are equal and hash alike, and lets
 * subclasses report bytes sent through ThroughputChanged.
 */
using System;

namespace Lantedor.MediaServer
{
    /// <summary>
    /// Derived classes should publish throughput changed
    /// when data is sent / written.
    /// </summary>
    internal abstract class MediaOutput
    {
        private UInt32 m_refCount = 1u;

        public abstract string UniqueId { get; }

        public uint AddRef()
        {
            // Returns the new count after incrementing; no lock is taken here.
            return ++m_refCount;
        }

        public uint Release()
        {
            return --m_refCount;
        }

        public abstract void Send(MediaSourceArgs args);
        public abstract void SendSecondary(MediaSourceArgs args);

        public abstract void Start();
        public abstract void Stop();

        /// <summary>
        /// Should be called by derived classes to notify
        /// </summary>
        public void ThroughputEvent(Int32 bytesSent)
        {
            // Copying the delegate to a local means an unsubscribe between the null check and the
            // call cannot leave a null to invoke.
            var handler = ThroughputChanged;
            if (handler != null)
                handler(this, new MediaServerStatusEventArgs(bytesSent));
        }

        public override int GetHashCode()
        {
            return UniqueId.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var mediaOutput = obj as MediaOutput;
            // Matches GetHashCode, which also hashes only UniqueId, so hash-based collections
            // treat same-id outputs as one.
            return mediaOutput != null && mediaOutput.UniqueId.Equals(UniqueId);
        }

        public event EventHandler<MediaServerStatusEventArgs> ThroughputChanged;
    }
}
