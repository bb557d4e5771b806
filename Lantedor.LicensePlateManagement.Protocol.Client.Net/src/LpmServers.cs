/*
 * Holds the configured server list, empty rather than null by default.
 */
using System.Collections.Generic;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    public class LpmServers
    {
        public List<LpmServer> Servers { get; set; } = new List<LpmServer>();
    }
}
