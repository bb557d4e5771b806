/*
 * Exposes three routes under "diskmanagement", each a thin wrapper over one of two injected
 * services. The "freespace" route asks the disk-management service to free space and returns the
 * resulting DiskSpaceFreed object as JSON text. "reclaimableSpace" returns the space that could be
 * freed as a one-property JSON object. "nbOfReads" returns the stored-plate count from the plates
 * repository. The two routes that build an HttpResponseMessage log any exception and turn it into
 * a 500 whose body is the exception text. The count route logs and then throws an
 * HttpResponseException carrying 500.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using System.Diagnostics;

using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.IO;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Controllers
{
    using Logger = Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics.Logger;
    [RoutePrefix("diskmanagement")]
    public class DiskManagementController : ApiController
    {
        /// <summary>
        /// Set once by the constructor and only read afterwards; serves both disk routes.
        /// </summary>
        private readonly IDiskManagement m_diskManagement;
        /// <summary>
        /// Used only by the stored-plate count route.
        /// </summary>
        private readonly IPlatesRepository m_platesRepository;

        public DiskManagementController(IDiskManagement diskManagement, IPlatesRepository platesRepository)
        {
            m_diskManagement = diskManagement;
            m_platesRepository = platesRepository;
        }

        /// <summary>
        /// Route to get the number of bytes that were deleted while freeing space on disk.
        /// </summary>
        /// <returns>The number of bytes that were deleted.</returns>
        [Route("freespace")]
        public HttpResponseMessage GetFreeSpace()
        {
            Request.TraceRequest();

            var response = Request.CreateResponse();
            try
            {
                // Each request calls FreeSpaceOnDisk again, so the GET itself runs the freeing
                // work, and the returned object is what gets serialized.
                DiskSpaceFreed spaceFreed = m_diskManagement.FreeSpaceOnDisk();
                var stringBuilder = new StringBuilder();
                // Serialized with default JsonSerializer settings into the StringBuilder; the
                // using block disposes the writer before the builder is read, so the text is
                // complete.
                using (var stringWriter = new StringWriter(stringBuilder))
                {
                    JsonSerializer jsonSerializer = JsonSerializer.Create();
                    jsonSerializer.Serialize(stringWriter, spaceFreed);
                }
                // The body is JSON but is labelled text/plain, so clients must parse it
                // themselves.
                response.Content = new StringContent(stringBuilder.ToString(), Encoding.UTF8, "text/plain");
            }
            catch (Exception ex)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, "An exception occured on request {0} : {1}", Request.RequestUri, ex);
                response.StatusCode = HttpStatusCode.InternalServerError;
                // ex.ToString() puts the exception type, message and stack trace in the response
                // body.
                response.Content = new StringContent(ex.ToString(), Encoding.UTF8, "text/plain");
            }
            return response;
        }

        /// <summary>
        /// Route to return the number of stored plates.
        /// </summary>
        /// <returns>The number of stored plates.</returns>
        [Route("nbOfReads")]
        public int GetNumberOfStoredPlates()
        {
            Request.TraceRequest();

            try
            {
                // On success the value returns directly; only the exception path reaches the throw
                // below.
                return m_platesRepository.NumberOfStoredPlates();
            }
            catch (Exception ex)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, "Could not retrieve the number of reads. {0}", ex);
            }

            // Reached only after the catch has logged; Web API turns this into a 500 response with
            // no body.
            throw new HttpResponseException(HttpStatusCode.InternalServerError);
        }

        /// <summary>
        /// Route to get reclaimable disk space informations.
        /// </summary>
        /// <returns>A JSON object containing the number of bytes that would be freed.</returns>
        [Route("reclaimableSpace")]
        public HttpResponseMessage GetReclaimableSpace()
        {
            Request.TraceRequest();

            var response = Request.CreateResponse();
            try
            {
                long spaceReclaimable = m_diskManagement.CalculateReclaimableDiskSpace();
                var messageFormat = new JObject();
                // For example, a service result of 1048576 yields a body of {"reclaimableSpace":
                // 1048576}, spread over several lines because JObject.ToString indents by default.
                messageFormat.Add("reclaimableSpace", spaceReclaimable);
                response.Content = new StringContent(messageFormat.ToString(), Encoding.UTF8, "text/plain");
            }
            catch (Exception ex)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, "An exception occured on request {0} : {1}", Request.RequestUri, ex);
                response.StatusCode = HttpStatusCode.InternalServerError;
                response.Content = new StringContent(ex.ToString(), Encoding.UTF8, "text/plain");
            }
            return response;
        }
    }
}
