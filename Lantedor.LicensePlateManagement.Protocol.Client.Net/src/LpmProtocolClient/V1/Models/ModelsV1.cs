using System;
using System.Collections.Generic;
using Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient.V0.Models;
using Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion;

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

    /// <summary>The unit's description: the same fields as the common <see cref="UnitConnectionInfo"/>.</summary>
    public class UnitConnectionInfoV1 : UnitConnectionInfo
    {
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

    /// <summary>A read: the fields of version 0 and the watermark check and sending time.</summary>
    public class ReadInfoV1 : ReadInfoV0
    {
        public bool? HasValidWatermark { get; set; }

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
