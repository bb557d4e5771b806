/*
 * Extends the plate reader WCF service with read-only database, connection and location figures,
 * each read from ExternalSystemConnectionManager on every access rather than stored here. The
 * service port comes from the inherited m_wcfServicePort field. Construction passes every argument
 * unchanged to the base service, and disposal runs the base cleanup at most once, guarded by the
 * inherited Disposed flag.
 */
using System;
using System.Collections.Generic;
using System.Net;

using QualaZo.Common.Objects.PlateReader.Header;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using QualaZo.Common.Utilities.Geometry;
using Lantedor.Updater.Shared.Common;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.SecurityCenter.v201309.WcfService
{
    public class PlateReaderWcfServiceExtended : PlateReaderWcfService, IPlateReaderFixedExtension, IDisposable
    {
        /// <summary>
        /// Like the other figures below, this is fetched again on each read, so two reads may
        /// differ if the manager's state changes between them.
        /// </summary>
        public ulong ActualDatabaseSize
        {
            get
            {
                return ExternalSystemConnectionManager.ActualDatabaseSize;
            }
        }

        public Dictionary<string, IExternalSystemConnection> Connections
        {
            get
            {
                return ExternalSystemConnectionManager.Connections;
            }
        }

        public ulong MaxDatabaseSize
        {
            get
            {
                return ExternalSystemConnectionManager.MaxDatabaseSize;
            }
        }

        public int NumberOfDatabaseRecords
        {
            get
            {
                return ExternalSystemConnectionManager.NumberOfDatabaseRecords;
            }
        }

        public Point2d Coords
        {
            get
            {
                return ExternalSystemConnectionManager.Coords;
            }

        }

        public int WcfServicePort
        {
            get
            {
                return m_wcfServicePort;
            }
        }

        /// <summary>
        /// All setup is done by the base constructor; this type adds no state of its own.
        /// </summary>
        public PlateReaderWcfServiceExtended(IPlateReaderManager plateReaderManager, Guid plateReaderInstanceId, string serialNumber, IPAddress ipAddress, int port, bool acceptReboot, bool useStoreForward, SecurityCenterExtensionSettings settings, UpdateAdapter updateAdapter)
            : base(plateReaderManager, plateReaderInstanceId, serialNumber, ipAddress, port, acceptReboot, useStoreForward, settings, updateAdapter)
        {

        }

        #region IDisposable
        /// <summary>
        /// Method to clean up resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Method to clean up resources.
        /// </summary>
        /// <param name="disposing">Flag to indicate calling dispose from dispose method or finalizer</param>
        private void Dispose(bool disposing)
        {
            // A second call finds Disposed already true and skips everything, so base.Dispose
            // cannot run twice through this path.
            if (!Disposed)
            {
                if (disposing)
                {
                    // Only a call with disposing true reaches the base cleanup; with false, only
                    // the flag is set.
                    base.Dispose();
                }

                Disposed = true;
            }
        }
        #endregion IDisposable
    }
}
