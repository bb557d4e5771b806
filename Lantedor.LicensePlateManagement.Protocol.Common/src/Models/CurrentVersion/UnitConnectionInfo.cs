using System.Collections.Generic;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion
{
    /// <summary>
    /// Data structure representing information that needs to be transmitted between the unit and the server
    /// upon establishing a connection
    /// </summary>
    public class UnitConnectionInfo
    {
        /// <summary>
        /// The unit's contextual cameras device names.
        /// </summary>
        public List<string> ContextCameraNames { get; set; }

        /// <summary>
        /// Additional info that can be sent for diagnostic history purposes.
        /// </summary>
        public string ExtendedInfo { get; set; }

        /// <summary>
        /// The unit's firmware version.
        /// </summary>
        public string FirmwareVersion { get; set; }

        /// <summary>
        /// The unit's LPR cameras device names.
        /// </summary>
        public List<string> LprCameraNames { get; set; }

        /// <summary>
        /// Mac address of the unit.
        /// </summary>
        public string MacAddress { get; set; }

        /// <summary>
        /// The unit's machine name.
        /// </summary>
        public string MachineName { get; set; }

        /// <summary>
        /// Manufacturer of the unit.
        /// </summary>
        public string Manufacturer { get; set; }

        /// <summary>
        /// The unit's model.
        /// </summary>
        public string Model { get; set; }

        /// <summary>
        /// Unique device serial number associated with the unit.
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Version of the software running on the unit
        /// </summary>
        public string SoftwareVersion { get; set; }
    }
}
