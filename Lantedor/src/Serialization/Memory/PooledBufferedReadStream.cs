/*
 * Wraps a readable source stream in a forward-only reader that stages bytes in one pooled buffer,
 * taken from a PooledBufferManager at construction and returned on dispose. ReadByte, Read and
 * ReadAsync first drain the staged bytes through ReadFromBuffer. They then either refill the whole
 * buffer with one read from the source or, when the remainder is larger than the buffer, read
 * straight into the caller's array. Two flags track the end: one records that the source returned
 * zero bytes, so no further refills happen; the other records that a caller was already told about
 * the end, after which every read throws EndOfStreamException. Seeking, length, position, writing
 * and flushing all throw NotSupportedException.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.Threading.Tasks;

namespace Lantedor.Serialization.Memory
{
    /// <summary>The build-in Stream classes don't provide adequate support for binary readers.</summary>
    public class PooledBufferedReadStream : Stream
    {
        #region Member variables

        /// <summary>Underlying stream where the bytes will be written.</summary>
        private readonly Stream m_stream;
        /// <summary>
        /// When true, Dispose leaves the source stream open; the pooled buffer is released either
        /// way.
        /// </summary>
        private readonly bool m_leaveOpen;

        /// <summary>Internal buffer where data will be staged.</summary>
        private PooledBuffer m_buffer;

        /// <summary>How many bytes are valid in the internal buffer.</summary>
        private int m_validByteCount;

        /// <summary>The next buffer position to be read.</summary>
        private int m_nextValidByte;

        /// <summary>True once the object has been disposed and is not usable anymore.</summary>
        private bool m_disposed;

        /// <summary>
        /// Set once a refill from the source returns zero bytes; after that both refill methods
        /// return without touching the source again, so the staged counters stay empty.
        /// </summary>
        private bool m_isEof;
        /// <summary>
        /// Set once a read has reported the end to its caller (-1 from ReadByte, 0 from Read or
        /// ReadAsync); ThrowIfEof then makes the next read throw EndOfStreamException instead of
        /// reporting the end a second time.
        /// </summary>
        private bool m_returnedEof;

        #endregion

        #region Initialization

        /// <summary>Initializes a new instance of <see cref="PooledBufferedReadStream"/>.</summary>
        public PooledBufferedReadStream(Stream source, bool leaveOpen = false)
            : this(source, leaveOpen, PooledBufferManager.Default)
        {
        }

        /// <summary>Initializes a new instance of <see cref="PooledBufferedReadStream"/>.</summary>
        public PooledBufferedReadStream(Stream source, bool leaveOpen, PooledBufferManager bufferManager)
        {
            // Both arguments and the readability check below are verified before GetBuffer is
            // called, so a failed construction never takes a buffer from the pool.
            Guard.ArgumentNotNull(bufferManager, nameof(bufferManager));
            Guard.ArgumentNotNull(source, nameof(source));

            if (!source.CanRead)
            {
                throw new ArgumentException("Stream is not writable");
            }

            /* Get an internal buffer for the source stream*/
            m_buffer = bufferManager.GetBuffer();

            /* Set the source stream */
            m_stream = source;
            m_leaveOpen = leaveOpen;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // Only the first call with disposing set does the work, so a repeated Dispose neither
            // disposes the source again nor releases the buffer twice.
            if (disposing && !m_disposed)
            {
                m_disposed = true;

                // With leaveOpen false the source is disposed together with this stream.
                if (!m_leaveOpen)
                {
                    m_stream.Dispose();
                }

                if (m_buffer != null)
                {
                    // Drops this stream's reference; for a pool-created buffer whose count reaches
                    // zero this hands it back to its pool, and clearing the field stops any later
                    // path from releasing it again.
                    m_buffer.Release();
                    m_buffer = null;
                }
            }

            // The base Stream disposal runs on every call, including repeated ones.
            base.Dispose(disposing);
        }

        /// <summary>Reads a byte from the stream and advances the position within the stream by one byte, or returns -1 if at the end of the stream.</summary>
        /// <returns>The unsigned byte cast to an Int32, or -1 if at the end of the stream.</returns>
        public override int ReadByte()
        {
            // Disposal is checked first, then whether the end was already reported, so a read
            // after a returned -1 throws EndOfStreamException.
            ThrowIfDisposed();
            ThrowIfEof();

            // All staged bytes are consumed, so the whole buffer is refilled from the source
            // before giving up.
            if (m_nextValidByte == m_validByteCount)
            {
                RefillInternalBuffer();

                // Still empty after a refill means the source has ended, either just now or
                // earlier, in which case RefillInternalBuffer did nothing.
                if (m_nextValidByte == m_validByteCount)
                {
                    // Recording that -1 was returned makes the next ReadByte or Read throw.
                    m_returnedEof = true;
                    return -1;
                }
            }

            // Returns the byte at the read cursor and advances the cursor; GetByte yields a byte,
            // so the value is always in 0..255 and never collides with -1.
            return m_buffer.GetByte(m_nextValidByte++);
        }

        /// <summary>When overridden in a derived class, reads a sequence of bytes from the current stream and advances the position within the stream by the number of bytes read.</summary>
        /// <returns>The total number of bytes read into the buffer.</returns>
        /// <param name="buffer">An array of bytes. When this method returns, the buffer contains the specified byte array with the values between offset and (offset + count - 1) replaced by the bytes read from the current source. </param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin storing the data read from the current stream. </param>
        /// <param name="count">The maximum number of bytes to be read from the current stream. </param>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Same checks as ReadByte: a disposed stream or an already reported end throws before
            // any copy.
            ThrowIfDisposed();
            ThrowIfEof();

            /* If there's some space to unload bytes from the internal buffer, do it */
            int totalReadCount = ReadFromBuffer(buffer, ref offset, ref count);

            /* If there's nothing else to read, return how much was read */
            if (count == 0)
                return totalReadCount;

            /* If more needs to be read and is more than the internal buffer size, read it directly from the base stream */
            if (count > m_buffer.Size)
                return totalReadCount + m_stream.Read(buffer, offset, count);

            /* Refill internal buffer from the base stream and more if needs more */
            RefillInternalBuffer();
            // Reached only when the remainder fits in the buffer, and at most one refill happens
            // per call, so Read can return fewer bytes than asked while the source still has more.
            // With a 4096-byte buffer, 10 staged bytes and a request of 100, it copies the 10,
            // refills, then copies up to 90 more. A request of 5000 copies the 10, and the
            // remaining 4990 exceed Size and were read straight from the source above.
            totalReadCount += ReadFromBuffer(buffer, ref offset, ref count);

            // We don't reset m_returnedEof if totalReadCount != 0 because if the last RefillInternalBuffer
            // caused infact the end of stream, we don't want to cause another exception for no byte read here.
            // Once we reach back to 0, is when we can raise EOF exception (actually, from position)
            m_returnedEof |= totalReadCount == 0;

            // The total is the staged copy plus the copy after the refill; a zero total has just
            // marked the end as reported.
            return totalReadCount;
        }

        /// <summary>Refills the internal buffer with new bytes from the stream, also resets the internal buffer byte count.</summary>
        private void RefillInternalBuffer()
        {
            // Once the source has returned zero bytes it is not read again; the counters were
            // already set by that last refill.
            if (m_isEof)
                return;

            // Fills the whole pooled buffer from offset 0 with a single source read; the source
            // may return fewer than Size bytes, and only byteCount of them count as valid.
            int byteCount = m_buffer.ReadFrom(m_stream, 0, m_buffer.Size);
            // A zero-byte read signals the end of the source; |= keeps the flag set once raised.
            m_isEof |= byteCount == 0;
            // Resetting the cursor together with the count makes positions 0..byteCount-1 the new
            // unread range; earlier staged bytes must already have been consumed by
            // ReadFromBuffer.
            m_nextValidByte = 0;
            m_validByteCount = byteCount;
        }

        /// <summary>When overridden in a derived class, reads a sequence of bytes from the current stream and advances the position within the stream by the number of bytes read.</summary>
        /// <returns>The total number of bytes read into the buffer.</returns>
        /// <param name="buffer">An array of bytes. When this method returns, the buffer contains the specified byte array with the values between offset and (offset + count - 1) replaced by the bytes read from the current source. </param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin storing the data read from the current stream. </param>
        /// <param name="count">The maximum number of bytes to be read from the current stream. </param>
        /// <param name="ct">A token to cancel the operation.</param>
        public override async System.Threading.Tasks.Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        {
            // Mirrors Read step for step with the refill awaited; the direct path for remainders
            // larger than the buffer calls the source's synchronous Read.
            ThrowIfDisposed();
            ThrowIfEof();

            /* If there's some space to unload bytes from the internal buffer, do it */
            int totalReadCount = ReadFromBuffer(buffer, ref offset, ref count);

            /* If there's nothing else to read, return how much was read */
            if (count == 0)
                return totalReadCount;

            /* If more needs to be read and is more than the internal buffer size, read it directly from the base stream */
            if (count > m_buffer.Size)
                return totalReadCount + m_stream.Read(buffer, offset, count);

            /* Refill internal buffer from the base stream and more if needs more */
            await RefillInternalBufferAsync(ct).NoCapture();
            // Copies from the refilled buffer; as in Read, at most one refill happens per call.
            totalReadCount += ReadFromBuffer(buffer, ref offset, ref count);

            // We don't reset m_returnedEof if totalReadCount != 0 because if the last RefillInternalBuffer
            // caused infact the end of stream, we don't want to cause another exception for no byte read here.
            // Once we reach back to 0, is when we can raise EOF exception (actually, from position)
            m_returnedEof |= totalReadCount == 0;
            return totalReadCount;
        }

        /// <summary>Refills the internal buffer with new bytes from the stream, also resets the internal buffer byte count.</summary>
        private System.Threading.Tasks.Task RefillInternalBufferAsync(CancellationToken ct)
        {
            // After the end has been seen, an already completed task is returned so the caller's
            // await finishes at once without reading.
            if (m_isEof)
                return TaskEx.CompletedTask;

            // The continuation updates the counters once the asynchronous source read finishes;
            // the stream is passed as the state argument, so the lambda captures nothing and
            // reaches the fields through the cast @this.
            return m_buffer.ReadFromAsync(m_stream, 0, m_buffer.Size, ct).ContinueWithInlineOrRethrow((t, s) =>
            {
                // byteCount is the number of bytes the source delivered, 0 at its end.
                int byteCount = t.Result;
                var @this = (PooledBufferedReadStream)s;
                // Same updates as RefillInternalBuffer: raise the end flag on zero bytes, move the
                // cursor back to 0, store the new valid count.
                @this.m_isEof |= byteCount == 0;
                @this.m_nextValidByte = 0;
                @this.m_validByteCount = byteCount;
                return byteCount;
            }, this);
        }

        /// <summary>
        /// Adapts the task-based ReadAsync to the Begin/End pattern; the overload without a token
        /// is used, so these reads run with CancellationToken.None.
        /// </summary>
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return (ReadAsync(buffer, offset, count)).ToApm(callback, state);
        }

        /// <summary>
        /// Completes a BeginRead call and returns its byte count through TaskEx.EndApmCall.
        /// </summary>
        public override int EndRead(IAsyncResult asyncResult)
        {
            return TaskEx.EndApmCall<int>(asyncResult);
        }
        #endregion

        #region Private methods

        /// <summary>Copy bytes from the internal buffer to the caller's one if any are available</summary>
        /// <param name="buffer">The caller's buffer.</param>
        /// <param name="offset">The offset in the caller's buffer where to put the first byte.</param>
        /// <param name="count">The maximum number of bytes to be read from the current stream.</param>
        /// <returns>The total number of bytes read into the buffer.</returns>
        private int ReadFromBuffer(byte[] buffer, ref int offset, ref int count)
        {
            // Copies staged bytes into the caller's array and advances both cursors; offset and
            // count are passed by ref so the caller continues where this call stopped.
            int bytesRead = 0;

            if (m_nextValidByte < m_validByteCount)
            {
                // Takes the smaller of what the caller still wants and what is staged; 30 staged
                // bytes and 100 wanted copy 30 and leave count at 70.
                bytesRead = Math.Min(count, m_validByteCount - m_nextValidByte);
                m_buffer.CopyTo(m_nextValidByte, buffer, offset, bytesRead);

                m_nextValidByte += bytesRead;
                offset += bytesRead;
                count -= bytesRead;
            }
            else
            {
                // With nothing staged both counters go to 0, which keeps m_nextValidByte ==
                // m_validByteCount true so the next ReadByte refills.
                m_nextValidByte = m_validByteCount = 0;
            }

            // Zero when nothing was staged.
            return bytesRead;
        }

        #endregion

        #region Stream members

        /// <summary>When overridden in a derived class, gets a value indicating whether the current stream supports reading.</summary>
        /// <returns>true if the stream supports reading; otherwise, false.</returns>
        public override bool CanRead { get { return true; } }

        /// <summary>When overridden in a derived class, gets a value indicating whether the current stream supports seeking.</summary>
        /// <returns>true if the stream supports seeking; otherwise, false.</returns>
        public override bool CanSeek { get { return false; } }

        /// <summary>When overridden in a derived class, gets a value indicating whether the current stream supports writing.</summary>
        /// <returns>true if the stream supports writing; otherwise, false.</returns>
        public override bool CanWrite { get { return false; } }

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

        /// <summary>When overridden in a derived class, clears all buffers for this stream and causes any buffered data to be written to the underlying device.</summary>
        public override void Flush()
        {
            // Throws rather than doing nothing; callers must not flush this read-only stream.
            throw new NotSupportedException();
        }

        /// <summary>Asynchronously clears all buffers for this stream and causes any buffered data to be written to the underlying device. </summary>
        /// <returns>Returns zero if the cancellation token is signaled before the operation completes, returns non-zero otherwise.</returns>
        /// <param name="ct">The cancellation token to monitor.</param>
        public override Task FlushAsync(CancellationToken ct)
        {
            throw new NotSupportedException();
        }

        /// <summary>When overridden in a derived class, writes a sequence of bytes to the current stream and advances the current position within this stream by the number of bytes written.</summary>
        /// <param name="buffer">An array of bytes. This method copies count bytes from buffer to the current stream. </param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin copying bytes to the current stream. </param>
        /// <param name="count">The number of bytes to be written to the current stream. </param>
        public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

        /// <summary>When overridden in a derived class, writes a sequence of bytes to the current stream and advances the current position within this stream by the number of bytes written.</summary>
        /// <param name="buffer">An array of bytes. This method copies count bytes from buffer to the current stream. </param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin copying bytes to the current stream. </param>
        /// <param name="count">The number of bytes to be written to the current stream. </param>
        /// <param name="ct">The cancellation token to monitor.</param>
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws once the end has been reported, so exactly one read returns the end marker and
        /// every later read raises EndOfStreamException.
        /// </summary>
        private void ThrowIfEof()
        {
            if (m_returnedEof)
                throw new EndOfStreamException();
        }

        /// <summary>
        /// Guards every read entry point after Dispose, by which time the pooled buffer has been
        /// released.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (m_disposed)
                throw new ObjectDisposedException("PooledBufferedWriteStream");
        }

        #endregion
    }
}
