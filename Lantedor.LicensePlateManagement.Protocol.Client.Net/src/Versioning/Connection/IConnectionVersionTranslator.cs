using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.Connection
{
    internal interface IConnectionVersionTranslator
    {
        Task<CapabilityResponse> GetCapabilitiesAsync(Guid unitId, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default);

        Task<RegistrationResponse> RegisterUnitAsync(Guid unitId, UnitConnectionInfo unitConnectionInfo, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default);

        Task SendStatusAsync(Guid unitId, KeepAliveInfo keepAliveInfo, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default);
    }

    internal interface IConnectionVersionTranslators : IConnectionVersionTranslator
    {
    }
}
