using System;
using Lantedor.LicensePlateManagement.Protocol.Common.Models;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.EventArguments
{
    /// <summary>
    /// The servers or the unit id of the client configuration changed: the settings to persist.
    /// </summary>
    public class LpmClientConfigurationChangedEventArgs : EventArgs
    {
        public LpmClientConfiguration Configuration { get; }

        public LpmProtocolSettings LpmProtocolSettings => new LpmProtocolSettings
        {
            PSK = Configuration.PreSharedKey,
            Servers = Configuration.ServersInformation,
            UnitId = Configuration.UnitId
        };

        public LpmClientConfigurationChangedEventArgs(LpmClientConfiguration configuration)
        {
            Guard.CheckForNullArgument(configuration, nameof(configuration));
            Configuration = configuration;
        }
    }
}
