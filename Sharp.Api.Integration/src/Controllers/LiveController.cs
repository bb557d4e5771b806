/*
 * Opens a live read stream for one camera: the shared streamers manager registers a streamer with
 * the request's options, and that streamer fills the response content that is then returned
 * unchanged.
 */
using System.Net.Http;
using Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Extensions;
using Lantedor.LicensePlateManagement.PlateReader.Api.Integration.Streaming;
using Lantedor.LicensePlateManagement.Sharp.Common.IntegrationApi;
using System.Web.Http;

namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Areas.V1.Controllers.Api.Integration
{
    [Authorize]
    [Route("live")]
    public class LiveController : ApiController
    {
        private readonly IReadStreamersManager m_readStreamersManager;

        public LiveController(IReadStreamersManager readStreamersManager)
        {
            m_readStreamersManager = readStreamersManager;
        }

        [HttpGet]
        public IHttpActionResult GetLive(uint cameraId, bool noImages, bool cropLprImage)
        {
            Request.TraceRequest();

            // The cast requires the manager to return the concrete ReadStreamer, because
            // SetResponseContent is called on that type.
            ReadStreamer readStreamer = (ReadStreamer) m_readStreamersManager.RegisterStreamer(cameraId, noImages, cropLprImage);
            var response = Request.CreateResponse();
            readStreamer.SetResponseContent(response);
            return ResponseMessage(response);
        }
    }
}
