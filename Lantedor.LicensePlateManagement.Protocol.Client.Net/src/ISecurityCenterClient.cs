/*
 * Public contract a unit uses to talk to the license plate management server. Callers connect with
 * the unit's information, then send reads, synchronize the clock and update the certificate
 * thumbprint through async calls. Changes pushed from the server arrive as events: connection
 * state, configuration, GPS, watch items, capabilities, server information, scheduled clock
 * updates and triggered reads. Disposable.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

using Lantedor.LicensePlateManagement.Protocol.Client.Entities;
using Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient.SignalR;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.EventArguments;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning;
using Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion;

using Microsoft.Rest;

using Newtonsoft.Json.Linq;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    public interface ISecurityCenterClient : IDisposable
	{
        TimeSpan ClockSyncInterval { get; set; }
        bool IsConnected { get; }
        /// <summary>
        /// Set-only, so callers can change the interval but cannot read it back through this
        /// interface.
        /// </summary>
        TimeSpan KeepAliveInterval { set; }

        event EventHandler<ClockSyncEventArgs> ClockUpdateScheduled;

        event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

        event EventHandler<GpsCoordinatesEventArgs> GpsCoordinatesChanged;

        event EventHandler<LpmClientConfigurationChangedEventArgs> LpmClientConfigurationChanged;

        event EventHandler<CapabilitiesEventArgs> ServerCapabilitiesAvailable;

        event EventHandler<ServersInformationEventArgs> ServersInformationUpdated;

        event EventHandler<WatchItemsEventArgs> WatchItemsChanged;

        /// <summary>
        /// Takes the unit's information, which the other calls do not.
        /// </summary>
        Task Connect(UnitInformation unitInformation);

        Task<bool> SendReadAsync(ReadInfo readInfo);

        Task SynchronizeDateTimeAsync();

        Task<bool> UpdateClientCertificateThumbprintAsync(CertificateThumbprintInfo certificateThumbprintInfo);

        event EventHandler<TriggerReadEventArgs> TriggerRead;
    }
}
