using System;
using Lantedor.LicensePlateManagement.Protocol.Common.Models.Types;
using Newtonsoft.Json;


namespace Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion
{
    public class KeepAliveInfo
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public KeepAliveInfo()
        {
        }

        /// <summary>
        /// Synchronization message for the keep alive call.
        /// </summary>
        public DateTime DateTime { get; set; }
    }
}
