/*
 * Wraps a security-center client so a plate reader can register, forward reads, persist queued
 * reads and manage watched cameras and event types. Each member passes its call to the client
 * while one is held; with no client, methods do nothing and properties return defaults. Disposal
 * drops the client, so later calls become no-ops. The reader data stored by PlateReaderConnect is
 * reused by Refresh, disconnect and disposal, so a connect call must come first. A client error
 * causes a pause and then re-registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.SecurityCenter.v201309.WcfService
{
    public class ExternalSystemConnection : QualaZo.Common.Objects.PlateReader.Interface.IExternalSystemConnection, IDisposable
    {
        public delegate ExternalSystemConnection Factory(PlateReaderSecurityCenterClient client);

        private PlateReaderSecurityCenterClient m_client;
        private LprUnitInfo m_plateReaderData;

        public bool Disposed { get; private set; }

        /// <summary>
        /// True only while a client is held and its watch items include plate reads.
        /// </summary>
        public bool HasPlateEventWatchItem
        {
            get
            {
                if (m_client != null) {
                    return m_client.WatchItems.Any(x => x == PlateReaderWatchItems.PlateEvent);
                }

                return false;
            }
        }

        public String IpAddress
        {
            get { return m_client != null ? m_client.IpAddress : String.Empty; }
        }

        public bool IsConnected
        {
            get { return m_client != null && m_client.IsConnected; }
        }

        /// <summary>
        /// Zero stands for "no client" rather than a real port.
        /// </summary>
        public int WcfPort
        {
            get
            {
                if (m_client != null) {
                    return m_client.WcfPort;
                }

                return 0;
            }
        }

        /// <summary>
        /// Camera names, kept without duplicates when added through AddWatchCamera.
        /// </summary>
        public List<String> WatchCameras = new List<string>();

        public ExternalSystemConnection(PlateReaderSecurityCenterClient client)
        {
            if (m_client == null) {
                m_client = client;
            }
            else {
                m_client.Error -= HandleExternalSystemProxyError;
            }

            // Routes every error the client raises to the pause-and-reconnect handler.
            m_client.Error += HandleExternalSystemProxyError;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!Disposed) {
                if (disposing) {
                    if (m_client != null) {
                        // Unsubscribing first keeps errors raised during teardown from starting a
                        // sleep and reconnect on a client that is about to be released.
                        m_client.Error -= HandleExternalSystemProxyError;

                        if (IsConnected) {
                            // Uses the serial number stored by PlateReaderConnect.
                            m_client.PlateReaderDisconnect(m_plateReaderData.SerialNumber);
                        }

                        m_client.Dispose();
                        m_client = null;
                    }
                }

                Disposed = true;
            }
        }

        public void AddWatchCamera(String cameraName)
        {
            // If the list already contains this camera, skip.
            if (WatchCameras.Contains(cameraName)) {
                return;
            }

            lock (WatchCameras) {
                WatchCameras.Add(cameraName);
            }
        }

        public void AddWatchItem(PlateReaderWatchItems item)
        {
            if (m_client != null) {
                m_client.AddWatchItem(item);
            }
        }

        public void NewPlate(ILprUnitReadDataEnvelope read)
        {
            if (m_client != null) {
                m_client.SendReadData(read);
            }
        }

        public void PersistQueuedReads()
        {
            if (m_client != null) {
                m_client.PersistQueuedReads();
            }
        }

        public void PlateReaderConnect(LprUnitInfo plateReader)
        {
            // Stored before the client call so Refresh and disconnect can reuse it even when no
            // client is held.
            m_plateReaderData = plateReader;

            if (m_client != null) {
                m_client.PlateReaderConnect(plateReader);
            }
        }

        public void PlateReaderDisconnect()
        {
            if (m_client != null) {
                // Any failure from the client is discarded, so the caller continues as if the
                // disconnect succeeded.
                try
                {
                    m_client.PlateReaderDisconnect(m_plateReaderData.SerialNumber);
                }
                catch (Exception)
                {
                }
            }
        }

        public void Refresh()
        {
            // Registers again with the last reader data passed to PlateReaderConnect.
            PlateReaderConnect(m_plateReaderData);
        }

        public void RemoveWatchCamera(String cameraName)
        {
            WatchCameras.Remove(cameraName);
        }

        public void RemoveWatchItem(PlateReaderWatchItems item)
        {
            if (m_client != null) {
                m_client.RemoveWatchItem(item);
            }
        }

        private void HandleExternalSystemProxyError(object sender, EventArgs e)
        {
            // Blocks the thread that raised the error for the client's chosen delay before
            // re-registering.
            Thread.Sleep(m_client.GetSleepTime());
            Refresh();
        }
    }
}
