/*
 * Relays vehicle-detection calibration progress from the plate reader to every client connected to
 * the SignalR calibration hub. Start pushes the current status at once, then subscribes to the
 * detection manager's progress event and to the reader-restart event; Stop removes both
 * subscriptions. A restart runs Stop then Start, so the progress subscription is rebuilt against
 * whatever detection manager the reader exposes afterwards. ConnectionManager must be assigned
 * before Start, since each report reads it.
 */
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Hubs;
using Lantedor.LicensePlateManagement.Sharp.Common;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Infrastructure;
using System;

namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Models
{
    public class VehicleDetectionCalibrationWatcher : Sharp.Common.Models.IVehicleDetectionCalibrationWatcher
    {
        public IConnectionManager ConnectionManager { get; set; }

        private QualaZo.Common.Objects.PlateReader.Interface.IPlateReaderManager m_plateReaderManager;
        /// <summary>
        /// True only once the progress event has been subscribed; it stays false when no detection
        /// manager exists, so a later Start tries again.
        /// </summary>
        private bool m_registered;

        public VehicleDetectionCalibrationWatcher(QualaZo.Common.Objects.PlateReader.Interface.IPlateReaderManager plateReaderManager)
        {
            m_plateReaderManager = plateReaderManager;
        }

        public QualaZo.Common.Objects.PlateReader.Interface.VehicleDetectionCalibrationStatus GetCalibrationProgression()
        {
            var vdm = m_plateReaderManager.PlateReader.GetVehicleDetectionManager();

            if (vdm == null)
            {
                // Null means the reader has no detection manager; ReportCalibrationProgress
                // ignores a null status, so nothing is sent.
                return null;
            }

            return vdm.GetCalibrationProgress();
        }

        public void Start()
        {
            var currentProgress = GetCalibrationProgression();
            ReportCalibrationProgress(currentProgress);

            if (!m_registered)
            {
                // Removing before adding keeps a single handler attached even when Start runs
                // repeatedly while still unregistered.
                m_plateReaderManager.PlateReaderRestarted -= PlateReaderRestartedHandler;
                m_plateReaderManager.PlateReaderRestarted += PlateReaderRestartedHandler;

                var vdm = m_plateReaderManager.PlateReader.GetVehicleDetectionManager();

                if (vdm != null)
                {
                    vdm.ReportCalibrationProgress += new QualaZo.Common.Objects.PlateReader.Interface.CalibrationProgress(ReportCalibrationProgress);
                    m_registered = true;
                }
            }
        }

        public void Stop()
        {
            m_plateReaderManager.PlateReaderRestarted -= PlateReaderRestartedHandler;

            if (m_registered)
            {
                var vdm = m_plateReaderManager.PlateReader.GetVehicleDetectionManager();

                if (vdm != null)
                {
                    // A new delegate for the same instance method compares equal, so this removes
                    // the one added in Start.
                    vdm.ReportCalibrationProgress -= new QualaZo.Common.Objects.PlateReader.Interface.CalibrationProgress(ReportCalibrationProgress);
                }

                m_registered = false;
            }
        }

        private void PlateReaderRestartedHandler(object sender, EventArgs e)
        {
            Stop();
            Start();
        }

        private void ReportCalibrationProgress(QualaZo.Common.Objects.PlateReader.Interface.VehicleDetectionCalibrationStatus status)
        {
            if (status == null)
            {
                return;
            }

            IHubContext signalROutput = ConnectionManager.GetHubContext<VehicleDetectionCalibrationHub>();
            signalROutput.Clients.All.Status(status);
        }
    }
}
