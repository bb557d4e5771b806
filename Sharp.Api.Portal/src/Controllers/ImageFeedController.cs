using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Collections.Generic;
using System.Diagnostics;

using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Transport;
using Lantedor.LicensePlateManagement.Sharp.Common.Imaging;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using System.Net.Http.Formatting;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Controllers
{
    using Logger = Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics.Logger;
    [RoutePrefix("portal")]
    public class ImageFeedController : ApiController
    {
        private readonly IImageFeedSubscriptionManager m_subscriptionManager;

        private static readonly LiveFeedBufferPool LiveFeedBufferPool = new LiveFeedBufferPool();

        public ImageFeedController(IImageFeedSubscriptionManager subscriptionManager)
        {
            m_subscriptionManager = subscriptionManager;
        }

        /// <summary>
        /// Routes to return a stream of JPEGs.
        /// </summary>
        /// <returns>A streamed HttpResponseMessage.</returns>
        [Route("imagefeed")]
        [HttpGet]
        public HttpResponseMessage GetHttpImageFeed()
        {
            var response = Request.CreateResponse();
            try
            {
                Request.TraceRequest();

                var transport = new ImageFeedHttpTransport(LiveFeedBufferPool);
                var header = new MediaTypeHeaderValue("multipart/x-mixed-replace");

                m_subscriptionManager.ConfigureImageFeed(transport);
                header.Parameters.Add(new NameValueHeaderValue("boundary", "imagefeedinfo"));

                response.Headers.CacheControl = new CacheControlHeaderValue()
                {
                    NoCache = true,
                    MustRevalidate = true,
                    NoStore = true,
                    MaxAge = TimeSpan.Zero
                };

                response.Headers.Pragma.Add(new NameValueHeaderValue("no-cache"));

                response.Content = new PushStreamContent(
                    (outputStream, httpContent, transportContext) =>
                    {
                        transport.OnStreamAvailable(outputStream, httpContent, transportContext);
                    },
                    header);
            }
            catch (Exception ex)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, ex.ToString());
                response.StatusCode = HttpStatusCode.InternalServerError;
            }
            return response;
        }

        /// <summary>
        /// Return the number of matching plates observed for a license plate feed.
        /// </summary>
        [Route("bestreadcount")]
        public long GetBestReadCount()
        {
            Request.TraceRequest();

            return m_subscriptionManager.ImageFeed.BestReadCounter;
        }

        /// <summary>
        /// Route to set the image feed.
        /// </summary>
        /// <param name="subscriptions">A dictionary of candidate ids with the corresponding subscription type.</param>
        /// <param name="useLosslessCompression">Indicates to the client if it should use lossless compression or not.</param>
        /// <param name="filterAccordingToExposureInfoExtra">Filter according to the web client transaction ID.  The LPR will only send TCP pushes that contain this web client transaction ID</param>
        [Route("imagefeed")]
        [HttpPost]
        public HttpResponseMessage SetImageFeed([FromBody]IDictionary<string, ImageFeedType> subscriptions,
                                                [FromUri]bool useLosslessCompression,
                                                [FromUri]string filterAccordingToExposureInfoExtra)
        {
            var response = Request.CreateResponse();
            try
            {
                Request.TraceRequest();
                m_subscriptionManager.UpdateSubscription(subscriptions, useLosslessCompression, filterAccordingToExposureInfoExtra);
            }
            catch (Exception ex)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, ex.ToString());
                response.StatusCode = HttpStatusCode.BadRequest;
                response.Content = new StringContent(ex.Message);
            }
            return response;
        }

        /// <summary>
        /// Route to reset the matching plates counter.
        /// </summary>
        [Route("bestreadcount")]
        [HttpPut]
        public IHttpActionResult ResetBestReadCount()
        {
            Request.TraceRequest();

            m_subscriptionManager.ImageFeed.BestReadCounter = 0;
            return Ok();
        }

        /// <summary>
        /// Register to receive images that span multiple responses.
        /// </summary>
        /// <param name="cameras">The target camera ids.</param>
        /// <param name="feedType">The feed type to receive.</param>
        /// <param name="minutesToRecord">The time at which the http response will end.  Used for images spread across more than one response.</param>
        [Route("registerImageCapture")]
        [HttpPost]
        public HttpResponseMessage RegisterImageCapture([FromBody]IList<string> cameras,
            [FromUri]ImageFeedType feedType,
            [FromUri]int minutesToRecord)
        {
            Request.TraceRequest();

            var response = Request.CreateResponse();
            try
            {
                Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Register image capture request");
                string imageCaptureToken = m_subscriptionManager.RegisterImageCapture(cameras, feedType, minutesToRecord);
                if (imageCaptureToken != null)
                {
                    response.Content = new StringContent(imageCaptureToken);
                }
                else
                {
                    response.ReasonPhrase = $"Another request is currently executing.";
                    response.StatusCode = HttpStatusCode.MethodNotAllowed;
                }
            }
            catch (Exception ex)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, ex.ToString());
                response.StatusCode = HttpStatusCode.BadRequest;
                response.Content = new StringContent(ex.Message);
            }
            return response;
        }

        /// <summary>
        /// Downloads the captured images to the client.
        /// After this request, the ImageCapture structure will be deleted.
        /// </summary>
        /// <param name="bearer">The bearer (JWT) for authentication.</param>
        /// <param name="token">The ImageCapture token.</param>
        [Route("downloadCapturedImages")]
        [HttpGet]
        public HttpResponseMessage DownloadCapturedImages([FromUri]string bearer, [FromUri]string token)
        {
            Request.TraceRequest();

            var response = Request.CreateResponse();
            try
            {
                bool captureStopped = m_subscriptionManager.DownloadCapturedImages(token, response);
                if (captureStopped)
                {
                    response.StatusCode = HttpStatusCode.OK;
                }
                else
                {
                    response.StatusCode = HttpStatusCode.NotFound;
                }
            }
            catch (Exception ex)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, ex.ToString());
                response.StatusCode = HttpStatusCode.BadRequest;
                response.Content = new StringContent(ex.Message);
            }
            return response;
        }

        /// <summary>
        /// Stops capturing images recorded.
        /// </summary>
        /// <param name="token">The ImageCapture identifier.</param>
        [Route("stopImageCapture/{token}")]
        [HttpPost]
        public HttpResponseMessage StopImageCapture(string token)
        {
            Request.TraceRequest();

            var response = Request.CreateResponse();
            try
            {
                bool captureStopped = m_subscriptionManager.StopImageCapture(token);
                if (captureStopped)
                {
                    response.StatusCode = HttpStatusCode.OK;
                }
                else
                {
                    response.StatusCode = HttpStatusCode.NotFound;
                }
            }
            catch (IOException)
            {
                m_subscriptionManager.Cancel(token);
            }
            catch (Exception ex)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, ex.ToString());
                response.StatusCode = HttpStatusCode.InternalServerError;
            }
            return response;
        }

    }
}
