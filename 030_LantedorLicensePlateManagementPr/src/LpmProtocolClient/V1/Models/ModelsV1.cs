using System;
using System.Collections.Generic;

// The data sent and received by version 1 of the LPM protocol REST API.
namespace Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient.V1.Models
{
    public class ResponseV1
    {
        public string ErrorMessage { get; set; }

        public bool? Failed { get; set; }

        public int? HttpErrorCode { get; set; }
    }

    public class ControllerVersionV1
    {
        public string Controller { get; set; }

        public int? Version { get; set; }
    }

    public class CapabilityResponseV1
    {
        public IList<ControllerVersionV1> Capabilities { get; set; }
    }

    public class KeepAliveInfoV1
    {
        public DateTime? DateTime { get; set; }
    }

    public class KeepAliveResponseV1 : ResponseV1
    {
    }

    public class UnitConnectionInfoV1
    {
        public IList<string> ContextCameraNames { get; set; }

        public string ExtendedInfo { get; set; }

        public string FirmwareVersion { get; set; }

        public IList<string> LprCameraNames { get; set; }

        public string MacAddress { get; set; }

        public string MachineName { get; set; }

        public string Manufacturer { get; set; }

        public string Model { get; set; }

        public string SerialNumber { get; set; }

        public string SoftwareVersion { get; set; }
    }

    public class RegistrationResponseV1 : ResponseV1
    {
        public bool? StopRetrying { get; set; }

        public Guid? UnitId { get; set; }
    }

    public class CoordinatesV1
    {
        public double? Latitude { get; set; }

        public double? Longitude { get; set; }
    }

    public class GpsInfoV1
    {
        public CoordinatesV1 Coordinates { get; set; }
    }

    public class ServerInformationV1
    {
        public string Uri { get; set; }

        public string CertificateThumbprint { get; set; }
    }

    public class ServersInfoV1
    {
        public IList<ServerInformationV1> Servers { get; set; }
    }

    public class CertificateThumbprintInfoV1
    {
        public string CertificateThumbprint { get; set; }
    }

    public class CertificateThumbprintResponseV1 : ResponseV1
    {
    }

    public class WatchItemsInfoV1
    {
        public bool? TransmitLprImages { get; set; }

        public bool? TransmitContextImages { get; set; }
    }

    public class ReadInfoV1
    {
        public string AnalyticsInformation { get; set; }

        public byte[] ContextImage { get; set; }

        public string DeviceName { get; set; }

        public bool? HasValidWatermark { get; set; }

        public double? Latitude { get; set; }

        public double? Longitude { get; set; }

        public byte[] LprImage { get; set; }

        public string PlateNumber { get; set; }

        public Guid? ReadId { get; set; }

        public string SerialNumber { get; set; }

        public string State { get; set; }

        public DateTime? TimeStampUtc { get; set; }

        public DateTime? ReadSentTimeStampUtc { get; set; }
    }

    public class ReadResponseV1 : ResponseV1
    {
    }

    public class ClockSyncResponseV1 : ResponseV1
    {
        public DateTime? CurrentServerTimeUtc { get; set; }
    }
}
