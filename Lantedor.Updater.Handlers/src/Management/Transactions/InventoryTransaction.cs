/*
 * A transaction for an inventory exchange; its outdated files come from the stored
 * InventoryResponse.
 */
using System;
using Lantedor.Updater.Shared.Entities;
using Lantedor.Updater.Shared.Messaging.Service;

namespace Lantedor.Updater.Handlers.Management.Transactions
{
    [Serializable]
    public sealed class InventoryTransaction : Transaction
    {
        #region Public properties
        /// <summary>
        /// Returns a new empty OutdatedFiles, not null, when no InventoryResponse is stored, for
        /// example after a timeout.
        /// </summary>
        public OutdatedFiles Files
        {
            get
            {
                var inventoryResponse = Response as InventoryResponse;
                if (inventoryResponse != null)
                    return inventoryResponse.Files;
                else
                    return new OutdatedFiles();
            }
        }
        #endregion
    }
}
