using System;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Hubs;
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models
{
    /// <summary>
    /// Pushes RecoveryBestPlateReceived, RecoveryResetButtonTriggered and RecoveryTimeRemaining(TimeSpan)
    /// of the plate reader manager to every RecoveryHub client.
    /// </summary>
    public class RecoverySubscriptionManager : IRecoverySubscriptionManager
    {
        private readonly IPlateReaderManager m_plateReaderManager;
        private readonly object m_lock = new object();
        private bool m_subscribed;

        public IConnectionManager ConnectionManager { get; set; }

        public RecoverySubscriptionManager(IPlateReaderManager plateReaderManager)
        {
            m_plateReaderManager = plateReaderManager;
        }

        public void Subscribe()
        {
            lock (m_lock)
            {
                if (!m_subscribed)
                {
                    m_plateReaderManager.RecoveryBestPlateReceived += OnRecoveryBestPlateReceived;
                    m_plateReaderManager.RecoveryResetButtonTriggered += OnRecoveryResetButtonTriggered;
                    m_plateReaderManager.RecoveryTimeRemaining += OnRecoveryTimeRemaining;
                    m_subscribed = true;
                }
            }
        }

        public void Unsubscribe()
        {
            lock (m_lock)
            {
                if (m_subscribed)
                {
                    m_plateReaderManager.RecoveryBestPlateReceived -= OnRecoveryBestPlateReceived;
                    m_plateReaderManager.RecoveryResetButtonTriggered -= OnRecoveryResetButtonTriggered;
                    m_plateReaderManager.RecoveryTimeRemaining -= OnRecoveryTimeRemaining;
                    m_subscribed = false;
                }
            }
        }

        private dynamic All => ConnectionManager.GetHubContext<RecoveryHub>().Clients.All;

        private void OnRecoveryBestPlateReceived(object sender, EventArgs e) => All.RecoveryBestPlateReceived();

        private void OnRecoveryResetButtonTriggered(object sender, EventArgs e) => All.RecoveryResetButtonTriggered();

        private void OnRecoveryTimeRemaining(TimeSpan remaining) => All.RecoveryTimeRemaining(remaining);
    }
}
