/*
 * Contract for a disposable protocol connection that is configured from settings, connected
 * asynchronously with a success flag, disconnected, and able to force a time synchronization; it
 * exposes its client certificate.
 */
using Lantedor.LicensePlateManagement.Protocol.Common.Models;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface
{
    public interface ILpmProtocolManager : IDisposable
    {
        X509Certificate2 ClientCertificate { get; }

        bool IsConfigured { get; }

        void Configure(LpmProtocolSettings lpmProtocolSettings);

        Task<bool> Connect();

        Task ForceTimeSynchronization();

        void Disconnect();
    }
}
