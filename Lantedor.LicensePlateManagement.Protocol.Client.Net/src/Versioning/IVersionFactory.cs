/*
 * Factory contract that exposes int-keyed versioned clients and creates a translator collection
 * for each of four protocol areas: connection, configuration, clock sync and read.
 */
using System.Collections.Immutable;

using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.ClockSync;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.Configuration;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.Connection;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.Read;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning
{
    internal interface IVersionFactory
    {
        /// <summary>
        /// Immutable, so the map cannot be changed through this reference once handed out.
        /// </summary>
        ImmutableDictionary<int, IVersionedClient> VersionedClients { get; }

        IConnectionVersionTranslators CreateConnectionTranslators();

        IConfigurationVersionTranslators CreateConfigurationTranslators();

        IClockSyncVersionTranslators CreateClockSyncTranslators();

        IReadVersionTranslators CreateReadTranslators();
    }
}
