/*
 * Collects SynchronizationResult objects in the order they are added and exposes them only for
 * enumeration. Duplicates are kept, even though results for the same host compare as equal.
 */
using System.Collections;
using System.Collections.Generic;

namespace Lantedor.Updater.Handlers.Management.Manifests.Synchronization
{
    internal class SynchronizationResults : IEnumerable<SynchronizationResult>
    {
        private readonly List<SynchronizationResult> m_results;

        public SynchronizationResults()
        {
            m_results = new List<SynchronizationResult>();
        }

        public void AddResults(SynchronizationResult synchronizationResult)
        {
            // No check is made for null or for a result whose host is already present.
            m_results.Add(synchronizationResult);
        }

        #region IEnumerable<SynchronizationResult> Members

        public IEnumerator<SynchronizationResult> GetEnumerator()
        {
            return m_results.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_results.GetEnumerator();
        }

        #endregion
    }
}
