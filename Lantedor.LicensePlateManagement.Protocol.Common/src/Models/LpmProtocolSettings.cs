using System;
using System.Collections.Generic;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Models
{
    /// <summary>
    /// Protocol settings of a unit.
    /// </summary>
    public class LpmProtocolSettings
    {
        /// <summary>
        /// Pre-shared key.
        /// </summary>
        public string PSK { get; set; }

        /// <summary>
        /// List of servers.
        /// </summary>
        public List<ServerInformation> Servers { get; set; }

        /// <summary>
        /// Unit identifier.
        /// </summary>
        public Guid UnitId { get; set; }
    }
}
