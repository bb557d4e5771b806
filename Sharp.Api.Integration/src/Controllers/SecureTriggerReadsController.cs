/*
 * Authenticated endpoints that trigger one plate read on a camera chosen by numeric id, by name,
 * or by a value that may be either. An id is turned into a camera name through the plate reader
 * and then follows the name path. ArgumentException from triggering a read by name becomes 404,
 * and any other exception becomes 400 carrying the exception message.
 */
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Extensions;
using System.Web.Http;
using System;
using System.Threading.Tasks;
using System.Web;

namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Areas.V1.Controllers.Api.Integration
{
    [Authorize]
    [RoutePrefix("reads/generate")]
    public class SecureTriggerReadsController : ApiController
    {
        private readonly IPlateReader m_plateReader;

        // The plate reader the manager initialized (PlateReader resolves IPlateReader anew in each lifetime scope).
        public SecureTriggerReadsController(IPlateReaderManager plateReaderManager)
        {
            m_plateReader = plateReaderManager.PlateReader;
        }

        [HttpPut, Route("cameraid/{cameraId}")]
        public async Task<IHttpActionResult> PutTrigger(uint cameraId)
        {
            Request.TraceRequest();

            try
            {
                string cameraName = m_plateReader.GetLprCameraNameFromId(cameraId);
                // The name overload catches its own exceptions, so this catch mainly handles
                // failures of the id-to-name lookup.
                return await PutTrigger(cameraName);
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

            try
            {
                // Decode the string in case it was url encoded, since we are not sure the admin will pass the camera names with HTTP encoding
                cameraName = HttpUtility.UrlDecode(cameraName);

                // An unknown camera is expected to surface as ArgumentException, which becomes
                // 404.
                m_plateReader.TriggerSingleRead(cameraName);
            }
            catch (ArgumentException e)
            {
                return Content(System.Net.HttpStatusCode.NotFound, e.Message);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }

            return Ok();
        }

        [HttpPut, Route("{cameraNameOrId}")]
        public async Task<IHttpActionResult> PutTriggerDefault(string cameraNameOrId)
        {
            Request.TraceRequest();

            try
            {
                // Route values made only of digits count as ids: "12" means camera id 12, while
                // "Gate1" is used as a name; a camera whose name is all digits can only be reached
                // through the cameraname route.
                if (uint.TryParse(cameraNameOrId, out uint camId))
                {
                    return await PutTrigger(camId);
                }

                return await PutTrigger(cameraNameOrId);
            }
            catch (Exception e)
            {
                // Both overloads catch their own exceptions, so this mostly covers failures
                // outside them.
                return BadRequest(e.Message);
            }
        }
    }
}
