using System;
using System.Collections.Generic;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Entities
{
    /// <summary>
    /// The description of the unit sent to the server when it registers.
    /// </summary>
    public class UnitInformation
    {
        public List<string> ContextCameraNames { get; set; }

        public string ExtendedInfo { get; set; }

        public string FirmwareVersion { get; set; }

        public List<string> LprCameraNames { get; set; }

        public string MacAddress { get; set; }

        public string MachineName { get; set; }

        public string Manufacturer { get; set; }

        public string Model { get; set; }

        public string SerialNumber { get; set; }

        public string SoftwareVersion { get; set; }

        /// <summary>
        /// Checks that the unit can be identified by the server.
        /// </summary>
        public void Validate()
        {
            Guard.CheckForEmptyString(SerialNumber, nameof(SerialNumber));
        }
    }
}
