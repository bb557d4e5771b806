namespace Lantedor.Concurrency
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;

    /// <summary>
    /// A convenience helper for storing async contexts until an answer is given.
    /// </summary>
    /// <typeparam name="T">The type of asyncresult</typeparam>
    public class PendingAsyncOperations<T> : PendingAsyncOperations<T, int> where T : AsyncResult
    {
        private int m_currentOperationId = 0;

        /// <summary>Adds an entry to the pending operations. The AsyncResult will complete itself and throw TimeoutException after the AsyncResult's timeout.</summary>
        /// <param name="asyncResult">The associated pending async call.</param>
        /// <returns>The operation ID</returns>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", Justification = "We need an integer here.", MessageId = "int")]
        public int AddPendingOperation(T asyncResult)
        {
            lock (this)
            {
                int operationId = m_currentOperationId++;
                AddPendingOperation(asyncResult, operationId);
                return operationId;
            }
        }
    }


    /// <summary>
    /// A convenience helper for storing async contexts until an answer is given.
    /// </summary>
    /// <typeparam name="T">The type of asyncresult</typeparam>
    /// <typeparam name="K">The type of the operation id</typeparam>
    public class PendingAsyncOperations<T, K> : IDisposable where T : AsyncResult
    {
        #region Private member variables
        /// <summary>
        /// All the clients that are connecting to the service and are being processed
        /// </summary>
        private readonly Dictionary<K, T> m_pendingOperations;
        #endregion

        #region Ctor

        public PendingAsyncOperations()
        {
            m_pendingOperations = new Dictionary<K, T>();
        }

        #endregion

        #region Public properties
        /// <inheritdoc />
        public bool IsDisposed
        {
            get;
            private set;
        }
        #endregion

        #region Public methods
        /// <summary>Adds an entry to the pending operations. The AsyncResult will complete itself and throw TimeoutException after the AsyncResult's timeout.</summary>
        /// <param name="asyncResult">The associated pending async call.</param>
        /// <param name="operationId">Id of the operation</param>
        public void AddPendingOperation(T asyncResult, K operationId)
        {
            lock (this)
            {
                AddPendingOperationInternal(asyncResult, operationId);
            }
        }

        private void AddPendingOperationInternal(T asyncResult, K operationId)
        {
            if (IsDisposed)
            {
                asyncResult.Complete(new ObjectDisposedException("PendingAsyncOperation"));
                return;
            }

            m_pendingOperations.Add(operationId, asyncResult);
            if (!asyncResult.AddTimeoutListener((sender, e) => RemovePendingOperation(operationId)))
            {
                // Result already timed out, no need to wait for it.
                m_pendingOperations.Remove(operationId);
            }
        }

        /// <summary>Verifies if a given operation is already pending</summary>
        /// <param name="operationId">An operation id</param>
        /// <returns>The AsyncResult (if found); Otherwise, instance default</returns>
        [SuppressMessage("SonarLint", "S3903", Justification = "The outer class doesn't act like a namespace")]
        public T RemovePendingOperation(K operationId)
        {
            T result;
            lock (this)
            {
                if (m_pendingOperations.TryGetValue(operationId, out result))
                {
                    m_pendingOperations.Remove(operationId);
                }
                else
                {
                    result = default(T);
                }
            }

            return result;
        }

        /// <summary>
        /// Clears all the pending operations.
        /// </summary>
        public void Clear()
        {
            lock (this)
            {
                m_pendingOperations.Clear();
            }
        }

        /// <summary>
        /// Returns the pending operations as a collection.
        /// </summary>
        public IEnumerable<T> ToEnumerable()
        {
            List<T> list;

            lock (this)
            {
                list = new List<T>(m_pendingOperations.Values);
            }

            return list;
        }

        /// <summary>
        /// Disposes this instance and releases all external resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(new ObjectDisposedException("PendingAsyncOperation"));
        }

        /// <summary>
        /// Disposes this instance and releases all external resources.
        /// </summary>
        /// <param name="ex">The exception to throw at the await level.</param>
        public void Dispose(Exception ex)
        {
            lock (this)
            {
                if (IsDisposed)
                {
                    return;
                }

                IsDisposed = true;

                foreach (T result in m_pendingOperations.Values)
                {
                    ThreadPool.QueueUserWorkItem(_ => result.Complete(ex));
                }

                m_pendingOperations.Clear();
            }
        }
        #endregion
    }
}
