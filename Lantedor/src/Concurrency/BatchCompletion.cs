#region

using System;

#endregion

namespace Lantedor.Concurrency
{
    /// <summary>
    ///     Class that is used to count references to batchers. The intent behind this class is to allow a batcher to
    ///     communicate to downstream batchers the end of a batch.
    ///     This is done using counted references. For each reference given to a downstream batcher a reference must be
    ///     released by a call to CompleteBatch, when the count hits zero the continuation callback is invoked thus telling the
    ///     downstream batcher is should flush.
    /// </summary>
    public class BatchCompletion : IDisposable
    {
        /// <summary>
        ///     Callback when a batch has completed.
        /// </summary>
        private readonly Continuation m_continuation;

        /// <summary>
        ///     Initializes a new instance of the <see cref="BatchCompletion" /> class.
        /// </summary>
        /// <param name="continuation">Callback delegate called on completion.</param>
        internal BatchCompletion(Continuation continuation)
        {
            m_continuation = continuation;
        }

        /// <summary>
        ///     Marks the completion of the batch.
        /// </summary>
        public void CompleteBatch()
        {
            m_continuation.Callback();
        }

        /// <summary>
        ///     Disposes this instance.
        /// </summary>
        void IDisposable.Dispose()
        {
            CompleteBatch();
        }
    }
}
