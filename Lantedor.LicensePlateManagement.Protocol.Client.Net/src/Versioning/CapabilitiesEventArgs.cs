using System;
using System.Collections.Generic;
using Lantedor.LicensePlateManagement.Protocol.Common.Capabilities;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning
{
    /// <summary>
    /// Capabilities event args.
    /// </summary>
    public class CapabilitiesEventArgs : EventArgs
    {
        /// <summary>
        /// Server's capabilities.
        /// </summary>
        public List<ControllerVersion> Capabilities { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CapabilitiesEventArgs"/> class.
        /// </summary>
        /// <param name="capabilities">Server's capabilities.</param>
        public CapabilitiesEventArgs(List<ControllerVersion> capabilities)
        {
            Guard.CheckForNullArgument(capabilities, nameof(capabilities));
            Capabilities = capabilities;
        }
    }
}
