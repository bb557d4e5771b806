namespace Lantedor.LicensePlateManagement.Sharp.Common.Models
{
    using System.Collections.Generic;

    /// <summary> Information about the running version of SharpWebServer </summary>
    public class SharpProperties
    {
        /// <summary> List of cameras available in SharpWebServer </summary>
        public List<string> Cameras { get; set; }

        /// <summary> Illuminator </summary>
        public string Illuminator { get; set; }

        /// <summary> Standard image resolution for the installed product </summary>
        public string Image { get; set; }

        /// <summary> Digital inputs of the system. </summary>
        /// <remarks>
        /// There are dextral and sinistral digital inputs. For a given pair of inputs, if one digital input is retrievable, then the other one is not, and vice-versa.
        /// With SharpV1, both inputs are retrievable and the UI components display the sum of both. With SharpV2, only dextral digital inputs can be retrieved.
        /// </remarks>
        public Dictionary<string, bool> Inputs { get; set; }

        /// <summary> IPv4 address </summary>
        public string IPv4Address { get; set; }

        /// <summary> License information </summary>
        public string License { get; set; }

        /// <summary> MAC Address </summary>
        public string MacAddress { get; set; }

        /// <summary> IPv6 addresses </summary>
        public List<string> IPv6Addresses { get; set; }

        /// <summary> Name of the version of SharpWebServer </summary>
        public string Name { get; set; }

        /// <summary> Unique serial number of the product </summary>
        public string SerialNumber { get; set; }

        /// <summary> At the moment, Sharp.IsIts will be set to True only for T (ITS version) models which contain IS (Intersection Support) </summary>
        public bool IsIts { get; set; }

        /// <summary> Digital relays of the system. </summary>
        /// <remarks>
        /// There are dextral and sinistral digital relays. For a given pair of relays, if one digital relay is retrievable, then the other one is not, and vice-versa.
        /// With SharpV1, both relays are retrievable and the UI components display the sum of both. With SharpV2, only dextral digital relays can be retrieved.
        /// </remarks>
        public Dictionary<string, bool> Relays { get; set; }

        /// <summary> Type of the system </summary>
        public string Type { get; set; }

        /// <summary> Version of the runing software </summary>
        public string Version { get; set; }
    }
}
