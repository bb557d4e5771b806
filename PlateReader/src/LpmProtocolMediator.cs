using System;
using System.Security.Cryptography.X509Certificates;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    /// <summary>
    /// Joins the plate reader manager and the LPM protocol manager (Sharp.Api.Portal) without either knowing the
    /// other: the manager's best plates, LPM connect/disconnect, forced time synchronization and
    /// certificate thumbprint changes are raised again here, and the protocol manager's requests
    /// (disable the extensions, switch time synchronization, trigger a read) go to the manager.
    /// </summary>
    public class LpmProtocolMediator : ILpmProtocolMediator
    {
        private const string SourceName = "Plate Reader";
        private readonly IPlateReaderManager m_plateReaderManager;

        public LpmProtocolMediator(IPlateReaderManager plateReaderManager)
        {
            m_plateReaderManager = plateReaderManager ?? throw new ArgumentNullException(nameof(plateReaderManager));

            m_plateReaderManager.AsyncBestPlateChanged += plate => BestPlateChanged?.Invoke(plate);
            m_plateReaderManager.CertificateThumbprintChanged += (sender, e) => CertificateThumbprintChanged?.Invoke(this, e);
            m_plateReaderManager.LpmProtocolDisconnect += () => Disconnect?.Invoke();
            m_plateReaderManager.LpmProtocolConnect += () => TriggerConnect?.Invoke();
            m_plateReaderManager.LpmProtocolForceSynchronizeTime += () => ForceSynchronizeTime?.Invoke();
        }

        public X509Certificate2 ActiveCertificate => m_plateReaderManager.ActiveCertificate;

        public LpmProtocolStatus LpmProtocolStatus
        {
            get => m_plateReaderManager.LpmProtocolStatus;
            set => m_plateReaderManager.LpmProtocolStatus = value;
        }

        public IPlateReader PlateReader => m_plateReaderManager.PlateReader;

        public string SerialNumber => m_plateReaderManager.SerialNumber;

        public bool UseApiStorage => m_plateReaderManager.UseApiStorage;

        public event Action<ILicensePlate> BestPlateChanged;

        public event EventHandler<ThumbprintUpdateEventArgs> CertificateThumbprintChanged;

        public event Action Disconnect;

        public event Action TriggerConnect;

        public event Action ForceSynchronizeTime;

        public void DisableExtensions()
        {
            m_plateReaderManager.DisableExtensions();
        }

        public void SwitchTimeSynchronization()
        {
            m_plateReaderManager.SwitchTimeSynchronization();
        }

        public void TriggerReadRequestReceived(string deviceName)
        {
            var plateReader = m_plateReaderManager.PlateReader;
            if (plateReader == null)
            {
                Log.LogWarning(SourceName, $"Read trigger for '{deviceName}' received from the LPM protocol before the plate reader is up.");
                return;
            }

            plateReader.TriggerSingleRead(deviceName);
        }
    }
}
