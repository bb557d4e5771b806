using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;
using System.Web;

namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Areas.V1.Controllers.Api.Integration
{
    [ApiController]
    [ApiVersion(Constants.ApiConstants.Versions.V1)]
    [Authorize]
    [Route("reads/generate")]
    public class SecureTriggerReadsController : ControllerBase
    {
        private readonly IPlateReader m_plateReader;

        public SecureTriggerReadsController(IPlateReader plateReader)
        {
            m_plateReader = plateReader;
        }

        [HttpPut("cameraid/{cameraId}")]
        public async Task<IActionResult> PutTrigger(uint cameraId)
        {
            Request.TraceRequest();

            try
            {
                string cameraName = m_plateReader.GetLprCameraNameFromId(cameraId);
                return await PutTrigger(cameraName);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        [HttpPut("cameraname/{cameraName}")]
        public async Task<IActionResult> PutTrigger(string cameraName)
        {
            Request.TraceRequest();

            try
            {
                // Decode the string in case it was url encoded, since we are not sure the admin will pass the camera names with HTTP encoding
                cameraName = HttpUtility.UrlDecode(cameraName);

                m_plateReader.TriggerSingleRead(cameraName);
            }
            catch (ArgumentException e)
            {
                return NotFound(e.Message);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }

            return Ok();
        }

        [HttpPut("{cameraNameOrId}")]
        public async Task<IActionResult> PutTriggerDefault(string cameraNameOrId)
        {
            Request.TraceRequest();

            try
            {
                if (uint.TryParse(cameraNameOrId, out uint camId))
                {
                    return await PutTrigger(camId);
                }

                return await PutTrigger(cameraNameOrId);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }
    }
}
