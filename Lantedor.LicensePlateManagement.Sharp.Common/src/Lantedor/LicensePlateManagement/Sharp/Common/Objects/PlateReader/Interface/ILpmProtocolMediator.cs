/*
 * Contract that exposes the plate reader, serial number, active certificate and protocol status.
 * It raises events for best-plate changes, certificate thumbprint changes, connect and disconnect
 * triggers and forced time synchronization, and it accepts trigger-read requests by device name.
 */
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities;
using System;
using System.Security.Cryptography.X509Certificates;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface
{
    public interface ILpmProtocolMediator
    {
        X509Certificate2 ActiveCertificate { get; }

        LpmProtocolStatus LpmProtocolStatus { get; set; }

        IPlateReader PlateReader { get; }

        string SerialNumber { get; }

        bool UseApiStorage { get; }

        event Action<ILicensePlate> BestPlateChanged;

        event EventHandler<ThumbprintUpdateEventArgs> CertificateThumbprintChanged;

        event Action Disconnect;

        event Action TriggerConnect;

        event Action ForceSynchronizeTime;

        void DisableExtensions();

        void SwitchTimeSynchronization();

        void TriggerReadRequestReceived(string deviceName);
    }
}
