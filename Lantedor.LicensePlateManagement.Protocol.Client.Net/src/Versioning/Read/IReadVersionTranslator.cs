using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.Read
{
    internal interface IReadVersionTranslator
    {
        Task<ReadResponse> PostReadAsync(Guid unitId, ReadInfo readInfo, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default);
    }

    internal interface IReadVersionTranslators
    {
        Task<ReadResponse> PostReadAsync(Guid unitId, ReadInfo readInfo, Dictionary<string, List<string>> customHeaders, CancellationToken cancellationToken = default);
    }
}
