/*
 * Holds the outcome of one provider download: whether it succeeded, any failure, and the inventory
 * results.
 */
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Handlers.Management.Manifests.Inventory;

namespace Lantedor.Updater.Handlers.Services
{
    public class DownloadResult
    {
        public Failure Failure { get; set; }
        public bool Succeeded { get; set; }
        public InventoryResults InventoryResults { get; set; }
    }
}
