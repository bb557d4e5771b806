/*
 * Asks the injected plate reader manager to reboot on behalf of the DaldeNia client type,
 * answering 200 when it reports success and an empty 400 when it returns false.
 */
using Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Extensions;
using System.Web.Http;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using QualaZo.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Areas.V1.Controllers.Api.DaldeNia
{
    /// <summary>
    /// Represents a controller for the reboot.cgi request.
    /// </summary>
    [Route("reboot.cgi")]
    [Authorize]
    public class RebootController : ApiController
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
        public IHttpActionResult Get()
        {
            Request.TraceRequest();

            // No try block here, so an exception from Reboot is not wrapped in an
            // ApiErrorException as it is in the other controllers.
            if (m_plateReaderManager.Reboot(ClientApplicationType.DaldeNia))
                return Ok();

            return BadRequest();
        }
    }
}
