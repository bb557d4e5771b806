/*
 * Stores each new best plate in the store-and-forward manager while storage is active, and passes
 * counting, querying and deleting of stored plates straight through to that manager. The
 * constructor subscribes to the reader manager's asynchronous best-plate event. Storage is active
 * only on a SmartFusion extension whose UseApiStorage flag is set. ActivateStorage and StopStorage
 * only toggle that flag, which the event handler checks on every plate. Dispose detaches the
 * handler, so no later plates are stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.Sharp.Common.IntegrationApi;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Integration.Models
{
    public class StorageManager : IStorageManager, IDisposable
    {
        #region fields
        readonly IPlateReaderManager m_plateReaderManager;
        readonly IStoreForwardManager m_storeForwardManager;
        bool m_disposed;
        #endregion

        /// <summary>
        /// This is evaluated on each call rather than cached, so a change to the flag or to the
        /// extension type affects the very next plate.
        /// </summary>
        public bool StorageActivated => m_plateReaderManager.ExtentionType == ExtensionType.SmartFusion && m_plateReaderManager.UseApiStorage;

        public StorageManager(IPlateReaderManager plateReaderManager, IStoreForwardManager storeForwardManager)
        {
            m_plateReaderManager = plateReaderManager;
            m_storeForwardManager = storeForwardManager;
            // The reader manager keeps this instance referenced through the handler until Dispose
            // removes it.
            m_plateReaderManager.AsyncBestPlateChanged += OnBestPlateChanged;
        }

        #region Destructor / Dispose
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the explicit Dispose path detaches the handler, while the finalizer path just sets
        /// the flag. The flag turns repeated calls into no-ops.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }

            if (disposing)
            {
                if (m_plateReaderManager != null)
                {
                    m_plateReaderManager.AsyncBestPlateChanged -= OnBestPlateChanged;
                }

            }

            m_disposed = true;
        }

        ~StorageManager()
        {
            Dispose(false);
        }

        #endregion

        private void OnBestPlateChanged(ILicensePlate bestPlate)
        {
            if (StorageActivated)
            {
                // The coordinates are copied onto the wrapper after construction, from the same
                // source plate.
                var storagePlate = new StorageLicensePlate(bestPlate, null, true, true)
                {
                    LongitudeX = bestPlate.LongitudeX,
                    LatitudeY = bestPlate.LatitudeY
                };

                m_storeForwardManager.StorePlate(storagePlate);
            }
        }

        /// <summary>
        /// This succeeds only on SmartFusion with a null LpmProtocolStatus. Otherwise it returns
        /// false and leaves the flag unchanged.
        /// </summary>
        public bool ActivateStorage()
        {
            //We prevent storage to be manually activated if there is an active LPM connection. 
            if (m_plateReaderManager.ExtentionType == ExtensionType.SmartFusion && m_plateReaderManager.LpmProtocolStatus == null)
            {
                m_plateReaderManager.UseApiStorage = true;
                return true;
            }

            return false;
        }

        public int TotalCount()
        {
            return m_storeForwardManager.NumberOfStoredPlates();
        }

        public bool Delete(Func<IQueryable<Plate>, IQueryable<Plate>> query)
        {
            return m_storeForwardManager.DeletePlates(query);
        }

        public bool Delete()
        {
            var cleaned = m_storeForwardManager.Clean();
            // This returns true only when Clean reports a non-zero count, so clearing an already
            // empty store returns false.
            return cleaned != 0;
        }

        public IEnumerable<Plate> Plates(Func<IQueryable<Plate>, IEnumerable<Plate>> query)
        {
            return m_storeForwardManager.Plates(query);
        }

        public void StopStorage()
        {
            // This makes StorageActivated false for later plates. Plates that are already stored
            // are kept.
            m_plateReaderManager.UseApiStorage = false;
        }

    }
}
