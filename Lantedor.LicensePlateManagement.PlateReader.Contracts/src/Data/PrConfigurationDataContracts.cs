using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lantedor.LicensePlateManagement.PlateReader.Contracts.Data
{
    [DataContract(Name = "Extension", Namespace = "http://www.lantedor.com/QualaZo")]
    public class PrExtension
    {
        [DataMember(Name = "Name", IsRequired = true, Order = 1)]
        public string Name;

        [DataMember(Name = "Version", IsRequired = true, Order = 2)]
        public string Version;
    }

    [DataContract(Name = "Hello", Namespace = "http://www.lantedor.com/QualaZo")]
    public class PrHello
    {
        /// <summary>
        /// Indicates whether the current extension has been 
        /// loaded by configuration tool
        /// </summary>
        [DataMember(Name = "ExtensionLoaded", IsRequired = true, Order = 1)]
        public bool ExtensionLoaded;

        /// <summary>
        /// The currently loaded extension
        /// </summary>
        [DataMember(Name = "ExtensionLoadedInfo", IsRequired = false, Order = 2)]
        public PrExtension ExtensionLoadedInfo;

        /// <summary>Indicates if the unit has at least one GPS.</summary>
        [DataMember(Name = "HasGps", IsRequired = true, Order = 3)]
        public bool HasGps;

        /// <summary>Indicates if an extension will ignore commands (ex: unsupported extensions)</summary>
        [DataMember(Name = "IgnoresCommands", IsRequired = true, Order = 4)]
        public bool IgnoresCommands;

        /// <summary>Illuminator type (CCTK_UNIT_TYPE).</summary>
        [DataMember(Name = "Illuminator", IsRequired = true, Order = 5)]
        public string Illuminator;

        /// <summary>
        /// Number of input
        /// </summary>
        [DataMember(Name = "Inputs", IsRequired = true, Order = 6)]
        public int Inputs;

        /// <summary>Physical lens.</summary>
        [DataMember(Name = "Lens", IsRequired = true, Order = 7)]
        public string Lens;

        /// <summary>version of the supported hardware connected to the Cc</summary>
        [DataMember(Name = "Name", IsRequired = true, Order = 8)]
        public string Name;

        /// <summary>
        /// Number of relay
        /// </summary> 
        [DataMember(Name = "Relays", IsRequired = true, Order = 9)]
        public int Relays;

        /// <summary>Hardware serial number.</summary>
        [DataMember(Name = "SerialNumber", IsRequired = true, Order = 10)]
        public string SerialNumber;

        [DataMember(Name = "SupportedExtensions", IsRequired = true, Order = 11)]
        public List<PrExtension> SupportedExtensions;

        [DataMember(Name = "Type", IsRequired = true, Order = 12)]
        public string Type;
    }
}
