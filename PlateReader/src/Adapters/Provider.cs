using System;
using System.Collections.Generic;
using System.Linq;
using Lantedor.LicensePlateManagement.Logger;

namespace Lantedor.LicensePlateManagement.PlateReader.Adapters
{
    /// <summary>
    /// Keeps a list of IProvidable items in memory, instead of creating new ones more than necessary and generating objects for garbage collector.
    /// Get(): Called to get an IProvidable instance from the provider 's list. If no instance is available, the default value is returned.
    /// Return(): Called by the user after resetting the IProvidable instance. This instance will be put back in the provider's list.
    /// SetSize(): Must be called before the provider is used. It creates a pool of instance in the provider's list.
    /// Count: Returns the number of IProvidable items currently in the provider's list.
    /// </summary>
    internal class Provider<T> : IProvider<T> where T : IProvidable, new()
    {
        private const string SourceName = "Plate Reader";
        private readonly ILowOverheadLogger m_lprLogger;
        private int m_maxQueueSize;
        private long m_unavailableCounter;
        /// <summary>
        /// A queue for storing items not in use. These are available for use, and when needed, will be taken out of the queue.
        /// </summary>
        private Queue<T> m_unused;

        public Provider(ILowOverheadLogger lprLogger)
        {
            m_lprLogger = lprLogger;
            // We don't know what the max size is yet, but once it is set in SetSize 
            // it will ignore this number and create a queue with the appropriate size. 
            m_unused = new Queue<T>(0);
        }

        /// <summary>
        /// Gets the amount of unused data.
        /// </summary>
        public int Count => m_unused.Count;

        public void Clear()
        {
            lock (m_unused)
            {
                m_unused.Clear();
            }
        }

        /// <summary>
        /// Returns object to the provider, so it will not be re-created by Call.
        /// This shouldn't call X.Reset otherwise two different requests might have the same Uids, 
        /// and we wouldn't be able to differentiate them in the log.
        /// </summary>
        /// <param name="obj">Object to return to the provider</param>
        public void Return(T obj)
        {
            lock (m_unused)
            {
                // Check: Ensure that we don't add an object that is already in the queue
                if (m_unused.Any(lp => lp.UniqueId == obj.UniqueId))
                {
                    var error = "Provider.Return " + obj.UniqueId + " already in the queue.";
                    Log.LogError(SourceName, error);
                    return;
                }
                if (m_unused.Count == m_maxQueueSize)
                {
                    Log.LogError(SourceName, "Provider.Return : more than expected!");
                    m_lprLogger.LogErrorAndBackupOnce("Provider.Return : more than expected!", null, "Provider.Return");

                    m_unused.Dequeue();
                }

                m_unused.Enqueue(obj);
            }
        }
        /// <summary>
        /// Retrieves an object from the provider.
        /// </summary>
        /// <returns> Generic IProvidable object </returns>
        public T Get()
        {
            lock (m_unused)
            {
                if (m_unused.Count == 0)
                {
                    m_unavailableCounter++;
                    if (m_unavailableCounter % 1800 == 1)
                    {
                        var error = "Not enough " + typeof(T).Name + " to process image (" + m_unavailableCounter + "times)";
                        Log.LogError(SourceName, error);
                        m_lprLogger.LogErrorAndBackupOnce(error, null, "Borrow");
                    }
                    return default(T); // Design by contract. This case should never happen. Controlled queue.
                }
                m_unavailableCounter = 0;

                var lp = m_unused.Dequeue();
                return lp;
            }
        }

        /// <summary>
        ///  Changes size of (pre)allocated data.
        /// </summary>
        public void SetSize(int size)
        {
            lock (m_unused)
            {
                m_maxQueueSize = size;

                // recreate empty queues.
                // Rq: The old stuff will be recycled by the Generic Collector.
                m_unused = new Queue<T>(m_maxQueueSize);

                for (int unused = 0; unused < m_maxQueueSize; unused++)
                {
                    var lp = new T();
                    m_unused.Enqueue(lp);
                    m_lprLogger.LogPerformance("Allocating " + typeof(T).Name + lp.UniqueId);
                }
            }
        }
    }
}
