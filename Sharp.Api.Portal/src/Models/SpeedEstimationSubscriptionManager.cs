using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Hubs;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models
{
    /// <summary>
    /// Pushes the speed estimator controller's CalibrationPlateReceived(plateId) and CalibrationFinalized
    /// to every SpeedEstimationHub client.
    /// </summary>
    public class SpeedEstimationSubscriptionManager : ISpeedEstimationSubscriptionManager
    {
        private readonly IPlateReaderManager m_plateReaderManager;
        private readonly object m_lock = new object();
        private ISpeedEstimatorController m_controller;

        public IConnectionManager ConnectionManager { get; set; }

        public SpeedEstimationSubscriptionManager(IPlateReaderManager plateReaderManager)
        {
            m_plateReaderManager = plateReaderManager;
        }

        public void Subscribe()
        {
            lock (m_lock)
            {
                if (m_controller == null)
                {
                    m_controller = m_plateReaderManager.PlateReader?.GetSpeedEstimatorController();
                    if (m_controller != null)
                    {
                        m_controller.CalibrationPlateReceived += OnCalibrationPlateReceived;
                        m_controller.CalibrationFinalized += OnCalibrationFinalized;
                    }
                }
            }
        }

        public void Unsubscribe()
        {
            lock (m_lock)
            {
                if (m_controller != null)
                {
                    m_controller.CalibrationPlateReceived -= OnCalibrationPlateReceived;
                    m_controller.CalibrationFinalized -= OnCalibrationFinalized;
                    m_controller = null;
                }
            }
        }

        private dynamic All => ConnectionManager.GetHubContext<SpeedEstimationHub>().Clients.All;

        private void OnCalibrationPlateReceived(int plateId) => All.CalibrationPlateReceived(plateId);

        private void OnCalibrationFinalized() => All.CalibrationFinalized();
    }
}
