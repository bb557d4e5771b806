using System.Collections.Generic;
using Lantedor.LicensePlateManagement.Protocol.Common.Capabilities;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion
{
    /// <summary>
    /// Protocol capability response.
    /// </summary>
    public class CapabilityResponse
    {
        /// <summary>
        /// List of available capabilities.
        /// </summary>
        public List<ControllerVersion> Capabilities { get; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public CapabilityResponse()
        {

        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="capabilities">List of available capabilities.</param>
        public CapabilityResponse(List<ControllerVersion> capabilities)
        {
            Guard.CheckForNullOrEmptyEnumerable(capabilities, $"{nameof(capabilities)} argument should not be null or empty.");

            Capabilities = capabilities;
        }
    }
}
