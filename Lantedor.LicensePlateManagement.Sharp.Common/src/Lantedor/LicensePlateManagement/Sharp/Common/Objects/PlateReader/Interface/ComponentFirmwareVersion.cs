namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface
{
    /// <summary>
    /// The firmware version of one hardware component.
    /// </summary>
    public class ComponentFirmwareVersion
    {
        public string ComponentType { get; set; }

        public string ComponentId { get; set; }

        public string Version { get; set; }

        public bool IsKnownComponent { get; set; }

        public string MinimumVersion { get; set; }

        public bool IsVersionAcceptable { get; set; }
    }
}
