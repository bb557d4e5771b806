/*
 * Keeps the outdated-files result of the most recent inventories, one entry per manifest, in save
 * order with a fixed capacity. Saving an existing manifest moves its entry to the end, and once
 * the count passes the capacity the oldest-saved entry is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lantedor.Updater.Handlers.Management.Manifests.Inventory;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Entities;

namespace Lantedor.Updater.Handlers.Services
{

  internal sealed class InventoryCache
  {
    #region Private Fields

    private readonly LinkedList<InventoryResultItem> m_latestInventory;
    private readonly uint m_maxItems;

    #endregion

    #region Constructors

    public InventoryCache(uint maxItems)
    {
      // A zero capacity is rejected because each save would then evict the entry it had just
      // added.
      if (maxItems == 0)
      {
        throw new ArgumentOutOfRangeException("maxItems", "Must be higher than 0");
      }

      m_latestInventory = new LinkedList<InventoryResultItem>();
      m_maxItems = maxItems;
    }

    #endregion

    #region Public Methods

    public void Clear()
    {
      m_latestInventory.Clear();
    }

    public OutdatedFiles GetOutdatedFiles(Manifest manifest)
    {
      // Entries match by ManifestMetadata.Equals; a lookup does not change their order.
      InventoryResultItem item = m_latestInventory.FirstOrDefault(m => m.ManifestMetadata.Equals(manifest.Metadata));

      if (item == null)
      {
        throw new InvalidOperationException("Outdated files have not been found in the cache.");
      }

      return item.OutdatedFiles;
    }

    public void SaveInventoryResult(Manifest manifest, InventoryResult inventoryResult)
    {
      InventoryResultItem item = m_latestInventory.FirstOrDefault(m => m.ManifestMetadata.Equals(manifest.Metadata));

      // Removing and re-adding an existing entry moves it to the back, so it is evicted last.
      // Example with capacity 2: saving A, B, then A again gives order B, A; saving C then evicts
      // B.
      if (item == null)
      {
        item = new InventoryResultItem(manifest.Metadata);
      }
      else
      {
        m_latestInventory.Remove(item);
      }

      item.OutdatedFiles = inventoryResult.Files;
      m_latestInventory.AddLast(item);

      Cleanup();
    }

    #endregion

    #region Private Methods

    private void Cleanup()
    {
      // One removal is enough because each save adds at most one entry.
      if (m_latestInventory.Count <= m_maxItems)
      {
        return;
      }

      m_latestInventory.RemoveFirst();
    }

    #endregion

    #region Nested Type: InventoryResultItem

    private class InventoryResultItem
    {
      #region Properties

      public ManifestMetadata ManifestMetadata { get; private set; }
      public OutdatedFiles OutdatedFiles { get; set; }

      #endregion

      #region Constructors

      public InventoryResultItem(ManifestMetadata manifestMetadata)
      {
        ManifestMetadata = manifestMetadata;
      }

      #endregion
    }

    #endregion
  }
}
