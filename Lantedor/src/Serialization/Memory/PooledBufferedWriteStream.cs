/*
 * Stages bytes written by callers in one pooled buffer and passes them to a writable destination
 * stream only when the buffer fills, on Flush or FlushAsync, or on dispose. Write, WriteAsync and
 * WriteByte copy into the buffer and call the non-forcing spill (FlushToStream or
 * FlushToStreamAsync with false) whenever it is full. Flush and FlushAsync spill and then flush
 * the destination as well. The buffer is taken from a PooledBufferManager at construction and
 * released on dispose after a final flush. Reading, seeking, length and position throw
 * NotSupportedException.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.Threading.Tasks;

namespace Lantedor.Serialization.Memory
{
    /// <summary>The build-in Stream classes don't provide adequate support for binary readers.</summary>
    public class PooledBufferedWriteStream : Stream
    {
        #region Member variables

        /// <summary>Underlying stream where the bytes will be written.</summary>
        private readonly Stream m_stream;
        /// <summary>
        /// When true, Dispose flushes but does not dispose the destination.
        /// </summary>
        private readonly bool m_leaveOpen;

        /// <summary>Internal buffer where data will be staged.</summary>
        private PooledBuffer m_buffer;

        /// <summary>How many bytes are valid in the internal buffer.</summary>
        private int m_validByteCount;

        /// <summary>True once the object has been disposed and is not usable anymore.</summary>
        private bool m_disposed;

        #endregion

        /// <summary>
        /// Uses the shared default manager, whose GetBuffer hands out normal-size buffers.
        /// </summary>
        public PooledBufferedWriteStream(Stream destination, bool leaveOpen = false)
            : this(destination, leaveOpen, PooledBufferManager.Default)
        {
        }

        /// <summary>
        /// Validates the manager and the destination and checks that the destination can be
        /// written, all before a buffer is taken from the pool.
        /// </summary>
        public PooledBufferedWriteStream(Stream destination, bool leaveOpen, PooledBufferManager bufferManager)
        {
            Guard.ArgumentNotNull(bufferManager, nameof(bufferManager));
            Guard.ArgumentNotNull(destination, nameof(destination));

            if (!destination.CanWrite)
                throw new ArgumentException("Stream is not writable");

            // The buffer is owned by this stream until Dispose releases it; m_validByteCount
            // counts how many of its leading bytes are staged.
            m_buffer = bufferManager.GetBuffer();

            m_stream = destination;
            m_leaveOpen = leaveOpen;
        }

        #region Public methods

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // Only the first call with disposing set does the work.
            if (disposing && !m_disposed)
            {
                try
                {
                    // Flush runs before m_disposed is set because Flush throws
                    // ObjectDisposedException once that flag is true; it writes any staged bytes
                    // and flushes the destination.
                    Flush();
                }
                finally
                {
                    // The finally block marks the stream disposed and, unless leaveOpen, disposes
                    // the destination even when the final flush throws.
                    m_disposed = true;
                    if (!m_leaveOpen)
                    {
                        m_stream.Dispose();
                    }
                }

                // The null check and reset keep the buffer from being released twice.
                if (m_buffer != null)
                {
                    m_buffer.Release();
                    m_buffer = null;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>When overridden in a derived class, clears all buffers for this stream and causes any buffered data to be written to the underlying device.</summary>
        public override void Flush()
        {
            // Public flush: staged bytes are written and the destination's own Flush is called
            // too.
            ThrowIfDisposed();

            FlushToStream(true);
        }

        /// <summary>
        /// Writes staged bytes 0..m_validByteCount-1 to the destination and empties the buffer.
        /// With forceFlush the destination is also flushed, which the public flush needs but a
        /// spill from a full buffer does not.
        /// </summary>
        private void FlushToStream(bool forceFlush)
        {
            if (m_validByteCount > 0)
            {
                m_buffer.WriteTo(m_stream, 0, m_validByteCount);
                m_validByteCount = 0;
            }
            if (forceFlush)
            {
                m_stream.Flush();
            }
        }

        /// <summary>Asynchronously clears all buffers for this stream and causes any buffered data to be written to the underlying device. </summary>
        /// <returns>Returns zero if the cancellation token is signaled before the operation completes, returns non-zero otherwise.</returns>
        /// <param name="ct">The cancellation token to monitor.</param>
        public override Task FlushAsync(CancellationToken ct)
        {
            // Same as Flush but asynchronous; the token is passed to the destination calls.
            ThrowIfDisposed();

            return FlushToStreamAsync(ct, true);
        }

        /// <summary>
        /// Picks the smallest task for the state: nothing to do, a plain write, a plain destination
        /// flush, or a write followed by a flush.
        /// </summary>
        private Task FlushToStreamAsync(CancellationToken ct, bool forceFlush)
        {
            if (!forceFlush)
            {
                // If there's nothing to write, just pursue and do nothing
                if (m_validByteCount == 0)
                    return TaskEx.CompletedTask;

                // Apply memory barrier here and get count for local function
                var byteCount = m_validByteCount;
                // The count is copied to a local and reset before the write starts, so the
                // returned task writes exactly the bytes staged at call time; WriteAsync awaits
                // this task before copying anything new into the buffer.
                m_validByteCount = 0;

                return m_buffer.WriteToAsync(m_stream, 0, byteCount, ct);
            }

            // A forced flush with nothing staged only flushes the destination.
            if (m_validByteCount == 0)
                return m_stream.FlushAsync(ct);

            // Staged bytes plus a forced flush need two awaited steps, so they go through the
            // async helper.
            return WriteAndFlushAsync(ct);
        }

        /// <summary>
        /// Writes the staged bytes, resets the count only after that write has completed, then
        /// flushes the destination.
        /// </summary>
        async Task WriteAndFlushAsync(CancellationToken ct)
        {
            await m_buffer.WriteToAsync(m_stream, 0, m_validByteCount, ct).NoCapture();
            m_validByteCount = 0;
            await m_stream.FlushAsync(ct).NoCapture();
        }

        /// <summary>Writes a single byte to the stream. This is the lowest possible writing level, as it doesn't even reference the 'buffer' variable.</summary>
        public override void WriteByte(byte value)
        {
            // A full buffer is spilled before the byte is stored, so the index written is always
            // below Size.
            if (m_validByteCount == m_buffer.Size)
            {
                FlushToStream(false);
            }

            // Stores the byte in the next free slot and counts it.
            m_buffer.SetByte(m_validByteCount++, value);
        }

        /// <summary>
        /// Begin/End adapters over WriteAsync, called without a cancellation token.
        /// </summary>
        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return (WriteAsync(buffer, offset, count)).ToVoidApm(callback, state);
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            TaskEx.EndVoidApmCall(asyncResult);
        }

        /// <summary>When overridden in a derived class, writes a sequence of bytes to the current stream and advances the current position within this stream by the number of bytes written.</summary>
        /// <param name="buffer">An array of bytes. This method copies count bytes from buffer to the current stream. </param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin copying bytes to the current stream. </param>
        /// <param name="count">The number of bytes to be written to the current stream. </param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // Copies the caller's bytes into the buffer in chunks, spilling whenever it fills; the
            // bytes are only sure to reach the destination after a flush or dispose.
            ThrowIfDisposed();

            /* While there's something to put in our internal buffer... */
            while (count > 0)
            {
                // n is the free space or the remaining count, whichever is smaller. With a
                // 4096-byte buffer holding 4000 bytes and a 300-byte write, the first pass copies
                // 96, the second finds n == 0 and spills, and the third copies the last 204.
                int n = Math.Min(m_buffer.Size - m_validByteCount, count);

                /* If there's nothing more to put in the buffer, write it to the stream
                 * and recompute 'n' next round; */
                if (n == 0)
                {
                    // Empties the buffer without flushing the destination; continue recomputes n,
                    // which is now positive.
                    FlushToStream(false);
                    continue;
                }

                /* Copies the caller's bytes in our internal buffer, for staging;
                 * update the caller's pointers and count, and buffer's counter */
                m_buffer.CopyFrom(m_validByteCount, buffer, offset, n);
                // Advances the staged count and the caller's offset and remaining count together,
                // so the loop ends when count reaches 0; a zero count never enters the loop.
                m_validByteCount += n;
                offset += n;
                count -= n;
            }
        }

        /// <summary>When overridden in a derived class, writes a sequence of bytes to the current stream and advances the current position within this stream by the number of bytes written.</summary>
        /// <param name="buffer">An array of bytes. This method copies count bytes from buffer to the current stream. </param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin copying bytes to the current stream. </param>
        /// <param name="count">The number of bytes to be written to the current stream. </param>
        /// <param name="ct">The cancellation token to monitor.</param>
        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        {
            // Same chunking as Write, with each spill awaited before more bytes are copied into
            // the buffer.
            ThrowIfDisposed();

            /* While there's something to put in our internal buffer... */
            while (count > 0)
            {
                int n = Math.Min(m_buffer.Size - m_validByteCount, count);

                /* If there's nothing more to put in the buffer, write it to the stream
                 * and recompute 'n' next round; */
                if (n == 0)
                {
                    // The spill writes from the same buffer, so it must complete before the loop
                    // copies new bytes over the staged ones.
                    await FlushToStreamAsync(ct, false).NoCapture();
                    continue;
                }

                /* Copies the caller's bytes in our internal buffer, for staging;
                 * update the caller's pointers and count, and buffer's counter */
                m_buffer.CopyFrom(m_validByteCount, buffer, offset, n);
                m_validByteCount += n;
                offset += n;
                count -= n;
            }
        }

        #endregion

        #region Stream members

        /// <summary>When overridden in a derived class, gets a value indicating whether the current stream supports reading.</summary>
        /// <returns>true if the stream supports reading; otherwise, false.</returns>
        public override bool CanRead { get { return false; } }

        /// <summary>When overridden in a derived class, gets a value indicating whether the current stream supports seeking.</summary>
        /// <returns>true if the stream supports seeking; otherwise, false.</returns>
        public override bool CanSeek { get { return false; } }

        /// <summary>When overridden in a derived class, gets a value indicating whether the current stream supports writing.</summary>
        /// <returns>true if the stream supports writing; otherwise, false.</returns>
        public override bool CanWrite { get { return true; } }

        /// <summary>When overridden in a derived class, gets the length in bytes of the stream.</summary>
        /// <returns>
        /// A long value representing the length of the stream in bytes.
        /// </returns>
        /// <exception cref="T:System.NotSupportedException">
        /// A class derived from Stream does not support seeking.
        /// </exception>
        /// <exception cref="T:System.ObjectDisposedException">
        /// Methods were called after the stream was closed.
        /// </exception>
        public override long Length { get { throw new NotSupportedException(); } }

        /// <summary>When overridden in a derived class, gets or sets the position within the current stream.</summary>
        /// <returns>
        /// The current position within the stream.
        /// </returns>
        /// <exception cref="T:System.IO.IOException">
        /// An I/O error occurs.
        /// </exception>
        /// <exception cref="T:System.NotSupportedException">
        /// The stream does not support seeking.
        /// </exception>
        /// <exception cref="T:System.ObjectDisposedException">
        /// Methods were called after the stream was closed.
        /// </exception>
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

        /// <summary>When overridden in a derived class, sets the position within the current stream.</summary>
        /// <returns>
        /// The new position within the current stream.
        /// </returns>
        /// <exception cref="T:System.IO.IOException">
        /// An I/O error occurs.

        ///             <paragraph>-or-</paragraph><paragraph>Methods were called after the stream was closed.</paragraph>
        /// </exception>
        /// <exception cref="T:System.NotSupportedException">
        /// The stream does not support seeking, such as if the stream is constructed from a pipe or console output.
        /// </exception>
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }

        /// <summary>When overridden in a derived class, sets the length of the current stream.</summary>
        /// <param name="value">The desired length of the current stream in bytes.</param>
        public override void SetLength(long value) { throw new NotSupportedException(); }

        /// <summary>When overridden in a derived class, reads a sequence of bytes from the current stream and advances the position within the stream by the number of bytes read.</summary>
        /// <returns>The total number of bytes read into the buffer.</returns>
        /// <param name="buffer">An array of bytes. When this method returns, the buffer contains the specified byte array with the values between offset and (offset + count - 1) replaced by the bytes read from the current source. </param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin storing the data read from the current stream. </param>
        /// <param name="count">The maximum number of bytes to be read from the current stream. </param>
        public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

        /// <summary>
        /// Guards Write, WriteAsync, Flush and FlushAsync after disposal.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (m_disposed)
                throw new ObjectDisposedException("PooledBufferedWriteStream");
        }

        #endregion
    }
}
