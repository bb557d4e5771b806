// Stand-in for the LPM server: the REST resources the unit's LPM protocol client (Protocol.Client.Net) calls.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient.V0.Models;
using Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient.V1.Models;
using Lantedor.LicensePlateManagement.Protocol.Common.Capabilities;

namespace LpmServer
{
    public class LpmController : ApiController
    {
        private static LpmServerStandIn Server => LpmServerStandIn.Current;

        public override System.Threading.Tasks.Task<HttpResponseMessage> ExecuteAsync(HttpControllerContext controllerContext, System.Threading.CancellationToken cancellationToken)
        {
            if (!Server.IsAuthorized(controllerContext.Request))
            {
                return System.Threading.Tasks.Task.FromResult(new HttpResponseMessage(HttpStatusCode.Unauthorized));
            }

            return base.ExecuteAsync(controllerContext, cancellationToken);
        }

        [HttpGet, Route("api/v1/units/{unitId}/capabilities")]
        public CapabilityResponseV1 GetCapabilities(Guid unitId)
        {
            var capabilities = new List<ControllerVersionV1>();
            foreach (Controller controller in Enum.GetValues(typeof(Controller)))
            {
                capabilities.Add(new ControllerVersionV1 { Controller = controller.ToString(), Version = 1 });
            }

            return new CapabilityResponseV1 { Capabilities = capabilities };
        }

        [HttpPut, Route("api/v1/units/{unitId}/information")]
        public RegistrationResponseV1 PutUnitInformation(Guid unitId, [FromBody] UnitConnectionInfoV1 unitConnectionInfo)
        {
            if (string.IsNullOrEmpty(unitConnectionInfo?.SerialNumber))
            {
                return new RegistrationResponseV1 { Failed = true, ErrorMessage = "The serial number is missing.", HttpErrorCode = 400, UnitId = unitId };
            }

            Server.RegisteredUnits[unitId] = unitConnectionInfo.SerialNumber;
            Console.WriteLine($"Registered unit {unitId} ({unitConnectionInfo.SerialNumber})");
            return new RegistrationResponseV1 { Failed = false, HttpErrorCode = 200, StopRetrying = false, UnitId = unitId };
        }

        [HttpPut, Route("api/v1/units/{unitId}/status")]
        public IHttpActionResult PutStatus(Guid unitId, [FromBody] KeepAliveInfoV1 keepAliveInfo)
        {
            if (!Server.RegisteredUnits.ContainsKey(unitId))
            {
                return Unauthorized();
            }

            Server.KeepAlives.Enqueue(keepAliveInfo.DateTime.GetValueOrDefault());
            Console.WriteLine($"Keep-alive of unit {unitId} at {keepAliveInfo.DateTime}");
            return Ok(new KeepAliveResponseV1 { Failed = false, HttpErrorCode = 200 });
        }

        [HttpGet, Route("api/v1/units/{unitId}/servers")]
        public ServersInfoV1 GetServers(Guid unitId)
        {
            return new ServersInfoV1 { Servers = new List<ServerInformationV1> { new ServerInformationV1 { Uri = Server.BaseUri, CertificateThumbprint = Server.CertificateThumbprint } } };
        }

        [HttpGet, Route("api/v1/units/{unitId}/gps")]
        public GpsInfoV1 GetGps(Guid unitId)
        {
            return new GpsInfoV1 { Coordinates = new CoordinatesV1 { Latitude = Server.Latitude, Longitude = Server.Longitude } };
        }

        [HttpGet, Route("api/v1/units/{unitId}/watchitems")]
        public WatchItemsInfoV1 GetWatchItems(Guid unitId)
        {
            return new WatchItemsInfoV1 { TransmitLprImages = Server.TransmitLprImages, TransmitContextImages = Server.TransmitContextImages };
        }

        [HttpPut, Route("api/v1/units/{unitId}/thumbprint")]
        public CertificateThumbprintResponseV1 PutThumbprint(Guid unitId, [FromBody] CertificateThumbprintInfoV1 info)
        {
            bool failed = string.IsNullOrEmpty(info?.CertificateThumbprint);
            return new CertificateThumbprintResponseV1 { Failed = failed, ErrorMessage = failed ? "The thumbprint is missing." : null, HttpErrorCode = failed ? 400 : 200 };
        }

        [HttpGet, Route("api/v1/units/{unitId}/clock")]
        public ClockSyncResponseV1 GetClock(Guid unitId)
        {
            Console.WriteLine($"Clock asked by unit {unitId}");
            return new ClockSyncResponseV1 { CurrentServerTimeUtc = DateTime.UtcNow, Failed = false, HttpErrorCode = 200 };
        }

        [HttpPost, Route("api/v1/units/{unitId}/reads")]
        public ReadResponseV1 PostRead(Guid unitId, [FromBody] ReadInfoV1 readInfo)
        {
            if (!Server.RegisteredUnits.ContainsKey(unitId) || string.IsNullOrEmpty(readInfo?.PlateNumber))
            {
                return new ReadResponseV1 { Failed = true, ErrorMessage = "Unknown unit or empty read.", HttpErrorCode = 400 };
            }

            Server.Reads.Enqueue(readInfo);
            Console.WriteLine($"Read {readInfo.PlateNumber} from unit {unitId} ({readInfo.SerialNumber})");
            return new ReadResponseV1 { Failed = false, HttpErrorCode = 200 };
        }

        [HttpPost, Route("api/v0/units/{unitId}/reads")]
        public ReadResponseV0 PostReadV0(Guid unitId, [FromBody] ReadInfoV0 readInfo)
        {
            var response = PostRead(unitId, Mapster.TypeAdapterExtensions.Adapt<ReadInfoV1>(readInfo));
            return new ReadResponseV0 { Failed = response.Failed, ErrorMessage = response.ErrorMessage, HttpErrorCode = response.HttpErrorCode };
        }
    }
}
