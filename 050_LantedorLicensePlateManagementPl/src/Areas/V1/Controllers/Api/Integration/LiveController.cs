using Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Extensions;
using Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Infrastructure;
using Lantedor.LicensePlateManagement.Sharp.Common.IntegrationApi;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Areas.V1.Controllers.Api.Integration
{
    [ApiController]
    [ApiVersion(Constants.ApiConstants.Versions.V1)]
    [Authorize]
    [Route("[controller]")]
    public class LiveController : ControllerBase
    {
        private readonly IReadStreamersManager m_readStreamersManager;

        public LiveController(IReadStreamersManager readStreamersManager)
        {
            m_readStreamersManager = readStreamersManager;
        }

        [HttpGet]
        public IActionResult GetLive(uint cameraId, bool noImages, bool cropLprImage)
        {
            Request.TraceRequest();

            ReadStreamer readStreamer = (ReadStreamer) m_readStreamersManager.RegisterStreamer(cameraId, noImages, cropLprImage);
            return readStreamer.SetResponseContent(HttpContext);
        }
    }
}
