using System;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning
{
    /// <summary>
    /// A REST client of one version of the LPM protocol.
    /// </summary>
    public interface IVersionedClient : IDisposable
    {
        Uri BaseUri { get; }
    }
}
