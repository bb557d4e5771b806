/*
 * Exposes the unit's parameters: GET reads the values named in the query string and POST writes
 * the values given in the body. Both hand the parsed request to the injected unit and return its
 * text result, with 204 when that result is null or empty and 200 with the text otherwise.
 * Exceptions are logged with the request URI and rethrown as an ApiErrorException of type
 * UnexpectedFatalError.
 */
using Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Extensions;
using Lantedor.LicensePlateManagement.Sharp.Common.Enumerations;
using Lantedor.LicensePlateManagement.Sharp.Common.Exceptions;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Entities;
using System.Web.Http;
using Sharp.General;
using System;
using System.Linq;
using System.Net.Http;

namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Areas.V1.Controllers.Api.DaldeNia
{
    using Logger = Lantedor.LicensePlateManagement.PlateReader.Api.DaldeNia.Diagnostics.Logger;
    /// <summary>
    /// Represents a controller for the param.cgi request.
    /// </summary>
    [Route("param.cgi")]
    [Authorize]
    public class ParamController : ApiController
    {
        private readonly IUnit m_unit;

        /// <summary>
        /// Constructor.
        /// </summary>
        public ParamController(IUnit unit)
        {
            m_unit = unit;
        }

        /// <summary>
        /// Handles the GET request.
        /// </summary>
        [HttpGet]
        public IHttpActionResult Get()
        {
            Request.TraceRequest();

            try
            {
                // Keeps every query value whose key is exactly "req" (case-sensitive) and that is
                // non-empty, in query order; for ?req=a&req=&req=b the unit receives a and b.
                var reqList = Request.GetQueryNameValuePairs().Where(pair => pair.Key.Equals("req") && !string.IsNullOrEmpty(pair.Value)).Select(pair => pair.Value.ToString());

                // With no req values the unit receives an empty sequence, and the response then
                // depends only on what it returns.
                var result = m_unit.GetParameterValues(reqList);
                if (string.IsNullOrEmpty(result))
                    return StatusCode(System.Net.HttpStatusCode.NoContent);
                return ResponseMessage(new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new System.Net.Http.StringContent(result) });
            }
            catch (Exception e)
            {
                Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, "An exception occured on request {0} : {1}", Request.RequestUri.ToString(), e);
                throw new ApiErrorException(ApiErrorType.UnexpectedFatalError, "An exception occured on request.", Request.RequestUri.ToString(), e);
            }
        }

        /// <summary>
        /// Handles the POST request.
        /// </summary>
        /// <param name="bodyContent">The request body content.</param>
        [HttpPost]
        public IHttpActionResult Post([FromBody] string bodyContent)
        {
            try
            {
                // Unlike GET, tracing runs inside the try, so a tracing failure is also wrapped as
                // an ApiErrorException.
                Request.TraceRequest(bodyContent);

                // The body is split into parameter pairs with CRLF as the separator, so each pair
                // is expected on its own line.
                var reqList = new ParameterPairList(bodyContent, "\r\n");
                var result = m_unit.SetParameterValues(reqList);
                if (string.IsNullOrEmpty(result))
                    return StatusCode(System.Net.HttpStatusCode.NoContent);
                return ResponseMessage(new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new System.Net.Http.StringContent(result) });
            }
            catch (Exception e)
            {
                Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, "An exception occured on request {0} : {1}", Request.RequestUri.ToString(), e);
                throw new ApiErrorException(ApiErrorType.UnexpectedFatalError, "An exception occured on request.", Request.RequestUri.ToString(), e);
            }
        }
    }
}
