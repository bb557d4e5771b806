/*
 * Collects one inventory result per host in the order they are added and answers queries over
 * them. Lookups return the first match or null when none matches. HasErrors is true if any result
 * did not succeed. GetMergedOutdatedFiles builds a fresh OutdatedFiles and merges every result's
 * files into it in insertion order.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Entities;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Handlers.Management.Manifests.Inventory
{
    public sealed class InventoryResults : IEnumerable<InventoryResult>
    {
        readonly List<InventoryResult> m_results;

        public InventoryResults()
        {
            m_results = new List<InventoryResult>();
        }

        public void AddResults(InventoryResult inventoryResult)
        {
            m_results.Add(inventoryResult);
        }

        public IEnumerator<InventoryResult> GetEnumerator()
        {
            return m_results.GetEnumerator();
        }

        public InventoryResult GetInventoryResultOf(Host host)
        {
            // Matching uses Host.Equals, so results for equal hosts shadow later ones.
            return m_results.FirstOrDefault(ir => ir.Host.Equals(host));
        }

        public OutdatedFiles GetMergedOutdatedFiles()
        {
            var mergedOutdatedFiles = new OutdatedFiles();
            m_results.ForEach(r => mergedOutdatedFiles.Merge(r.Files));

            return mergedOutdatedFiles;
        }

        public InventoryResult GetPatrollerInventoryResult()
        {
            // Returns null when no result comes from a patroller host.
            return m_results.FirstOrDefault(ir => ir.Host.Type == HostType.Patroller);
        }

        public bool HasErrors()
        {
            return m_results.Any(ir => !ir.Succeeded);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_results.GetEnumerator();
        }
    }
}
