using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Extensions;
using System.Web.Http;
using System;
using System.Threading.Tasks;
using System.Web;

namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Areas.V1.Controllers.Api.Integration
{
    [AllowAnonymous]
    [RoutePrefix("reads/trigger")]
    public class TriggerReadsController : ApiController
    {
        private const string UnsecureTriggerBlockedMessage = "This anonymous request was purposely blocked by the administrator (to secure the device) and cannot be used anymore.";

        private readonly IFileSystem m_fileSystem;
        private readonly IPlateReader m_plateReader;

        private bool AllowReadTriggerFromApi
        {
            get
            {
                var config = UserConfiguration.Load(m_fileSystem);
                return config.SecuritySettings.AllowReadTriggerFromApi;
            }
        }

        // The plate reader the manager initialized (PlateReader resolves IPlateReader anew in each lifetime scope,
        // so a request's own scope would give one without cameras).
        public TriggerReadsController(IPlateReaderManager plateReaderManager, IFileSystem fileSystem)
        {
            m_plateReader = plateReaderManager.PlateReader;
            m_fileSystem = fileSystem;
        }

        [HttpPut, Route("cameraid/{cameraId}")]
        public async Task<IHttpActionResult> PutTrigger(uint cameraId)
        {
            Request.TraceRequest();
            // ignore the request, client cannot trigger reads from HandlerApi
            if (!AllowReadTriggerFromApi)
            {
                return Content(System.Net.HttpStatusCode.Gone, UnsecureTriggerBlockedMessage);
            }

            try
            {
                return await Trigger(cameraId);
            }
            catch (ArgumentException e)
            {
                return Content(System.Net.HttpStatusCode.NotFound, e.Message);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        [HttpPut, Route("cameraname/{cameraName}")]
        public async Task<IHttpActionResult> PutTrigger(string cameraName)
        {
            Request.TraceRequest();

            // ignore the request, client cannot trigger reads from HandlerApi
            if (!AllowReadTriggerFromApi)
            {
                return Content(System.Net.HttpStatusCode.Gone, UnsecureTriggerBlockedMessage);
            }

            try
            {
                return await Trigger(cameraName);
            }
            catch (ArgumentException e)
            {
                return Content(System.Net.HttpStatusCode.NotFound, e.Message);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        [HttpPut, Route("{cameraNameOrId}")]
        public async Task<IHttpActionResult> PutTriggerDefault(string cameraNameOrId)
        {
            Request.TraceRequest();

            // ignore the request, client cannot trigger reads from HandlerApi
            if (!AllowReadTriggerFromApi)
            {
                return Content(System.Net.HttpStatusCode.Gone, UnsecureTriggerBlockedMessage);
            }

            try
            {
                if (uint.TryParse(cameraNameOrId, out uint camId))
                {
                    await Trigger(camId);

                    //Must send Ok here; this endpoint (Hal) previously returned Ok for a guid that is not a valid uint; we must maintain this behaviour.
                    return Ok();
                }

                return await Trigger(cameraNameOrId);
            }
            catch (ArgumentException e)
            {
                return Content(System.Net.HttpStatusCode.NotFound, e.Message);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        private async Task<IHttpActionResult> Trigger(uint cameraId)
        {
            string cameraName = m_plateReader.GetLprCameraNameFromId(cameraId);

            if (string.IsNullOrEmpty(cameraName))
            {
                throw new ArgumentException($"Unknown camera id parameter : '{cameraId}'.", nameof(cameraId));
            }

            return await Trigger(cameraName);
        }

        private async Task<IHttpActionResult> Trigger(string cameraName)
        {
            // Decode the string in case it was url encoded, since we are not sure the admin will pass the camera names with HTTP encoding
            cameraName = HttpUtility.UrlDecode(cameraName);
            m_plateReader.TriggerSingleRead(cameraName);
            return Ok();
        }
    }
}
