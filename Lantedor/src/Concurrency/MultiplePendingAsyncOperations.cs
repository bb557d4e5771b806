namespace Lantedor.Concurrency
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;

    /// <summary>A class that handles multiple operations pending an answer that will have the same data.</summary>
    /// <typeparam name="T">The type of the async result.</typeparam>
    /// <typeparam name="K">The type of the operation id.</typeparam>
    public class MultiplePendingAsyncOperations<T, K> : IDisposable where T : AsyncResult
    {
        #region Private member variables
        /// <summary>
        /// All the clients that are connecting to the service and are being processed
        /// </summary>
        private readonly Dictionary<K, List<T>> m_pendingOperations;
        #endregion

        #region Ctor

        public MultiplePendingAsyncOperations()
        {
            m_pendingOperations = new Dictionary<K, List<T>>();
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
        /// <returns>If the operation that was added was the first one pending with that Id.</returns>
        public bool AddPendingOperation(T asyncResult, K operationId)
        {
            lock (this)
            {
                return AddPendingOperationInternal(asyncResult, operationId);
            }
        }

        private bool AddPendingOperationInternal(T asyncResult, K operationId)
        {
            bool isFirstOneForThisId = false;

            if (IsDisposed)
            {
                asyncResult.Complete(new ObjectDisposedException("PendingAsyncOperation"));
                return isFirstOneForThisId;
            }

            List<T> list = null;
            if (!m_pendingOperations.TryGetValue(operationId, out list))
            {
                list = new List<T>();
                m_pendingOperations.Add(operationId, list);
                isFirstOneForThisId = true;
            }

            list.Add(asyncResult);
            if (!asyncResult.AddTimeoutListener((sender, e) => RemovePendingOperation(operationId)))
            {
                // Result already timed out, no need to wait for it.
                m_pendingOperations.Remove(operationId);
            }

            return isFirstOneForThisId;
        }

        /// <summary>Get the list of pending operation and removes it from the pending operations.</summary>
        /// <param name="operationId">An operation id.</param>
        /// <returns>A list containing the requested operations if found; Otherwise an empty list.</returns>
        [SuppressMessage("SonarLint", "S3903", Justification = "The outer class doesn't act like a namespace"), SuppressMessage("SonarLint", "S2234", Justification = "Internal Class")]
        public List<T> RemovePendingOperation(K operationId)
        {
            List<T> list;
            lock (this)
            {
                if (m_pendingOperations.TryGetValue(operationId, out list))
                {
                    m_pendingOperations.Remove(operationId);
                }
                else
                {
                    list = new List<T>();
                }
            }

            return list;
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
            var list = new List<T>();
            lock (this)
            {
                foreach (var entry in m_pendingOperations.Values)
                {
                    list.AddRange(entry);
                }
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

                foreach (List<T> list in m_pendingOperations.Values)
                {
                    foreach (T result in list)
                    {
                        ThreadPool.QueueUserWorkItem(_ => result.Complete(ex));
                    }
                }

                m_pendingOperations.Clear();
            }
        }
        #endregion
    }
}
