namespace Lantedor.LicensePlateManagement.PlateReader.Api.Integration.Entities
{
    /// <summary>
    /// The camera that made a live read.
    /// </summary>
    public class DeviceInfo
    {
        public string Name { get; set; }

        public string SerialNumber { get; set; }
    }
}
