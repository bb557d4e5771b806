using Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using QualaZo.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Areas.V1.Controllers.Api.DaldeNia
{
    /// <summary>
    /// Represents a controller for the reboot.cgi request.
    /// </summary>
    [Route("reboot.cgi")]
    [ApiController]
    [Authorize]
    public class RebootController : ControllerBase
    {
        private readonly QualaZo.Common.Objects.PlateReader.Interface.IPlateReaderManager m_plateReaderManager;

        /// <summary>
        /// Constructor.
        /// </summary>
        public RebootController(QualaZo.Common.Objects.PlateReader.Interface.IPlateReaderManager plateReaderManager)
        {
            m_plateReaderManager = plateReaderManager;
        }

        /// <summary>
        /// Handles the GET request.
        /// </summary>
        public IActionResult Get()
        {
            Request.TraceRequest();

            if (m_plateReaderManager.Reboot(ClientApplicationType.DaldeNia))
                return Ok();

            return BadRequest();
        }
    }
}
