using System.Collections.Generic;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion
{
    public class ServersInfo
    {
        /// <summary>
        /// List of selected servers.
        /// </summary>
        public List<ServerInformation> Servers { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public ServersInfo()
        {

        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="servers">The list of servers.</param>
        public ServersInfo(List<ServerInformation> servers)
        {
            Guard.CheckForNullOrEmptyEnumerable(servers, "servers argument should not be null or empty");

            Servers = servers;
        }
    }
}
