using System;

// The data sent and received by version 0 of the LPM protocol REST API (reads only).
namespace Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient.V0.Models
{
    public class ReadInfoV0
    {
        public string AnalyticsInformation { get; set; }

        public byte[] ContextImage { get; set; }

        public string DeviceName { get; set; }

        public double? Latitude { get; set; }

        public double? Longitude { get; set; }

        public byte[] LprImage { get; set; }

        public string PlateNumber { get; set; }

        public Guid? ReadId { get; set; }

        public string SerialNumber { get; set; }

        public string State { get; set; }

        public DateTime? TimeStampUtc { get; set; }
    }

    public class ReadResponseV0
    {
        public string ErrorMessage { get; set; }

        public bool? Failed { get; set; }

        public int? HttpErrorCode { get; set; }
    }
}
