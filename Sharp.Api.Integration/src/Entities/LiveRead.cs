using System;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Integration.Entities
{
    /// <summary>
    /// A best plate as LiveReadWatcher sends it (as JSON text) to the LiveReadHub clients.
    /// </summary>
    public class LiveRead
    {
        public string Analytics { get; set; }

        public byte[] ContextImage { get; set; }

        public DeviceInfo DeviceInfo { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public byte[] LprImage { get; set; }

        public string PlateNumber { get; set; }

        public string State { get; set; }

        public DateTime TimestampUtc { get; set; }
    }
}
