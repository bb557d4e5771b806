using Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Extensions;
using Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Infrastructure;
using Lantedor.LicensePlateManagement.Sharp.Common.Enumerations;
using Lantedor.LicensePlateManagement.Sharp.Common.Exceptions;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Sharp.General;
using System;
using System.Linq;

namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Areas.V1.Controllers.Api.DaldeNia
{
    /// <summary>
    /// Represents a controller for the param.cgi request.
    /// </summary>
    [Route("param.cgi")]
    [ApiController]
    [Authorize]
    public class ParamController : ControllerBase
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
        public IActionResult Get()
        {
            Request.TraceRequest();

            try
            {
                var reqList = Request.Query.Where(pair => pair.Key.Equals("req") && !string.IsNullOrEmpty(pair.Value)).Select(pair => pair.Value.ToString());

                var result = m_unit.GetParameterValues(reqList);
                if (string.IsNullOrEmpty(result))
                    return NoContent();
                return Ok(result);
            }
            catch (Exception e)
            {
                Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, "An exception occured on request {0} : {1}", Request.GetDisplayUrl(), e);
                throw new ApiErrorException(ApiErrorType.InternalError, "An exception occured on request.", Request.GetDisplayUrl(), e);
            }
        }

        /// <summary>
        /// Handles the POST request.
        /// </summary>
        /// <param name="bodyContent">The request body content.</param>
        [HttpPost]
        public IActionResult Post([FromBody] string bodyContent)
        {
            try
            {
                Request.TraceRequest(bodyContent);

                var reqList = new ParameterPairList(bodyContent, "\r\n");
                var result = m_unit.SetParameterValues(reqList);
                if (string.IsNullOrEmpty(result))
                    return NoContent();
                return Ok(result);
            }
            catch (Exception e)
            {
                Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, "An exception occured on request {0} : {1}", Request.GetDisplayUrl(), e);
                throw new ApiErrorException(ApiErrorType.InternalError, "An exception occured on request.", Request.GetDisplayUrl(), e);
            }
        }
    }
}
