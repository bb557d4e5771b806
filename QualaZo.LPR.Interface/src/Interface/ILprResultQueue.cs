using System;
using System.Collections.Generic;

namespace QualaZo.LPR.Interface
{
    /// <summary>
    /// Interface for a queue that sorts LprResults.
    /// </summary>
    [CLSCompliant(false)]
    public interface ILprResultQueue
    {
        /// <summary>
        /// Adds the specified LprResult to the queue and returns 'true' on success. LprResults are sorted in a descending order.
        /// Enqueue will return false if the LprResult could not be added before the millisecondsTimeout argument expired.
        /// </summary>
        /// <param name="lprResult">The LprResult to add to the queue.</param>
        /// <param name="millisecondsTimeout">The total time to wait for space to be made available in the queue.</param>
        /// <returns>'True' if the LprResult was successfully added to the queue; 'false' otherwise.</returns>
        bool Enqueue(LprResult lprResult, int millisecondsTimeout);

        /// <summary>
        /// Returns the highest valued LprResult in the queue.
        /// </summary>
        /// <returns>The highest valued LprResult in the queue, null if no item could be dequeued.</returns>
        LprResult Dequeue(int millisecondsTimeout);

        /// <summary>
        /// Gets the current length of the queue.
        /// </summary>
        /// <value>The current length of the queue.</value>
        int QueueLength { get; }

        /// <summary>
        /// Gets or sets the maximum acceptable length of the queue.
        /// </summary>
        /// <value>The maximum acceptable length of the queue.</value>
        int MaxAcceptableQueueLength { get; set; }

        /// <summary>
        /// Gets the maximum effective length of the queue.
        /// </summary>
        /// <value>The maximum effective length of the queue.</value>
        int MaxEffectiveQueueLength { get; }

        #region Queue Usage Statistics

        /// <summary>
        /// The cumulative number of LprResults successfully enqueued.
        /// </summary>
        /// <value>The cumulative number of LprResults successfully enqueued.</value>
        ulong NumberOfEnqueuedLprResults { get; }

        /// <summary>
        /// The cumulative number of iterations made through the Enqueue method.
        /// </summary>
        /// <value>The cumulative number of iterations made through the Enqueue method.</value>
        ulong NumberOfEnqueueIterations { get; }

        /// <summary>
        /// The cumulative number of iterations made through the Enqueue method that result in a timeout.
        /// </summary>
        /// <value>The cumulative number of iterations made through the Enqueue method that result in a timeout.</value>
        ulong NumberOfEnqueueTimeouts { get; }

        /// <summary>
        /// The cumulative number of LprResults successfully dequeued.
        /// </summary>
        /// <value>The cumulative number of LprResults successfully dequeued.</value>
        ulong NumberOfDequeuedLprResults { get; }

        /// <summary>
        /// The cumulative number of iterations made through the Dequeue method.
        /// </summary>
        /// <value>The cumulative number of iterations made through the Dequeue method.</value>
        ulong NumberOfDequeueIterations { get; }

        /// <summary>
        /// The cumulative number of iterations made through the Dequeue method that result in a timeout.
        /// </summary>
        /// <value>The cumulative number of iterations made through the Dequeue method that result in a timeout.</value>
        ulong NumberOfDequeueTimeouts { get; }

        #endregion
    }

    /// <summary>
    /// States the current state of an LprResult.
    /// </summary>
    public enum LprResultState
    {
        /// <summary>The LprResult has just been instantiated.</summary>
        Created = 0,
        /// <summary>The LprResult is stored in a queue waiting to be dequeued.</summary>
        WaitingInQueue = 1,
        /// <summary>The LprResult was dequeued as a result of cancellation.</summary>
        CancelledInQueue = 2,
        /// <summary>The LprResult is in the process queue.</summary>
        InProcess = 3,
        /// <summary>Processing completed because the license plate could not be read within the processing period.</summary>
        MissingInAction = 4,
        /// <summary>Processing is completed.</summary>
        ProcessingCompleted = 5
    }
}
