/*
 * Per-version contract for fetching a unit's GPS, server and watch item information and uploading
 * its certificate thumbprint, each call async and keyed by the unit's Guid.
 */
using System;
using System.Threading.Tasks;

using Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.Configuration
{
    internal interface IConfigurationVersionTranslator
    {
        Task<GpsInfo> GetGpsInfoAsync(Guid unitId);

        Task<ServersInfo> GetLpmServersInfoAsync(Guid unitId);

        Task<CertificateThumbprintResponse> PutCertificateThumbprintAsync(Guid unitId, CertificateThumbprintInfo certificateThumbprintInfo);

        Task<WatchItemsInfo> GetWatchItemsAsync(Guid unitId);
    }
}
