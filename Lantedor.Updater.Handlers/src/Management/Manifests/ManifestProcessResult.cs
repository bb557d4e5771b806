/*
 * Collects one outcome per host while a manifest is processed for an update scope, and then lists
 * the hosts that can receive the update. Inventory and synchronization results are turned into
 * outcomes by the SetOutcome overloads, and every overload ends in the private SetOutcome(Host,
 * Outcome). A later call for the same host replaces the earlier outcome. For example, an inventory
 * that marks a host as updatable can be overwritten by a failed synchronization that marks it as
 * ProcessingFailed. HasErrors and GetHostsReadyToBeUpdated then read the final value for each
 * host.
 */
using System.Collections.Generic;
using System.Linq;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Handlers.Management.Manifests.Inventory;
using Lantedor.Updater.Handlers.Management.Manifests.Synchronization;
using Lantedor.Updater.Handlers.HostHandlers;

namespace Lantedor.Updater.Handlers.Management.Manifests
{
    /// <summary>
    /// Represents the aggregated result of the manifest process for an update.
    /// </summary>
    /// <remarks>
    /// The order of the outcomes for a same host are important. That's why
    /// we use enumeration numeral values.
    /// </remarks>
    internal sealed class ManifestProcessResult
    {
        /// <summary>
        /// Keyed by host, holding only the most recent outcome set for each one.
        /// </summary>
        private readonly IDictionary<Host, Outcome> m_hosts;

        public enum Outcome
        {
            /// <summary>
            /// Success and an update is ready to be deployed.
            /// </summary>
            SuccessAndCanBeUpdated,

            /// <summary>
            /// Success and the remote host is already up-to-date.
            /// </summary>
            SuccessAndIsUpToDate,

            /// <summary>
            /// The inventory or synchronization failed.
            /// </summary>
            ProcessingFailed
        }

        public UpdateScope UpdateScope { get; set; }

        public ManifestProcessResult()
        {
            m_hosts = new Dictionary<Host, Outcome>();
        }

        /// <summary>
        /// Returns a new list that holds only hosts whose latest outcome is SuccessAndCanBeUpdated.
        /// </summary>
        public IList<Host> GetHostsReadyToBeUpdated()
        {
            return m_hosts.Where(c => c.Value == Outcome.SuccessAndCanBeUpdated).Select(c => c.Key).ToList();
        }

        public bool HasErrors()
        {
            return m_hosts.Any(c => c.Value == Outcome.ProcessingFailed);
        }

        /// <summary>
        /// A failed inventory gives ProcessingFailed whatever its files. A successful one with
        /// OutdatedCount 3 gives SuccessAndCanBeUpdated, and with OutdatedCount 0 it gives
        /// SuccessAndIsUpToDate.
        /// </summary>
        public void SetOutcome(InventoryResult inventoryResult)
        {
            Outcome outcome;

            if (!inventoryResult.Succeeded)
            {
                outcome = Outcome.ProcessingFailed;
            }
            else
            {
                outcome = inventoryResult.Files.OutdatedCount > 0 ? Outcome.SuccessAndCanBeUpdated : Outcome.SuccessAndIsUpToDate;
            }

            SetOutcome(inventoryResult.Host, outcome);
        }

        public void SetOutcome(InventoryResult inventoryResult, Outcome outcome)
        {
            SetOutcome(inventoryResult.Host, outcome);
        }

        public void SetOutcome(InventoryResults inventoryResults)
        {
            foreach (InventoryResult inventoryResult in inventoryResults)
            {
                SetOutcome(inventoryResult);
            }
        }

        /// <summary>
        /// Applies the same given outcome to every host in the collection, ignoring each
        /// inventory's own success and files.
        /// </summary>
        public void SetOutcome(InventoryResults inventoryResults, Outcome outcome)
        {
            foreach (InventoryResult inventoryResult in inventoryResults)
            {
                SetOutcome(inventoryResult, outcome);
            }
        }

        /// <summary>
        /// A successful synchronization makes the host updatable; any failure marks it
        /// ProcessingFailed.
        /// </summary>
        public void SetOutcome(SynchronizationResult synchronizationResult)
        {
            Outcome outcome = synchronizationResult.Succeeded ?
                Outcome.SuccessAndCanBeUpdated : Outcome.ProcessingFailed;

            SetOutcome(synchronizationResult.Host, outcome);
        }

        public void SetOutcome(SynchronizationResults synchronizationResults)
        {
            foreach (SynchronizationResult synchronizationResult in synchronizationResults)
            {
                SetOutcome(synchronizationResult);
            }
        }

        public void SetSuccessfulOutcome(Host host)
        {
            SetOutcome(host, Outcome.SuccessAndCanBeUpdated);
        }

        public void SetSuccessfulOutcome(RemoteUpdaterService updaterService)
        {
            SetSuccessfulOutcome(updaterService.Host);
        }

        public void SetUpToDateOutcome(RemoteUpdaterService updaterService)
        {
            SetOutcome(updaterService.Host, Outcome.SuccessAndIsUpToDate);
        }

        /// <summary>
        /// Adds the host on first sight and overwrites it afterwards, so the last call for a host
        /// wins.
        /// </summary>
        private void SetOutcome(Host host, Outcome outcome)
        {
            if (!m_hosts.ContainsKey(host))
            {
                m_hosts.Add(host, outcome);
            }
            else
            {
                m_hosts[host] = outcome;
            }
        }
    }
}
