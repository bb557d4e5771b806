/*
 * Builds the error body an API call returns: an error kind, an HTTP status, optional data and a
 * description. The short constructor gets the status from the error kind through GetHttpStatusCode
 * and passes it to the full constructor, so callers give a status only when they want to override
 * that mapping.
 */
using System.Net;
using QualaZo.Tools.Cuistot.Common.Enumerations;
using QualaZo.Tools.Cuistot.Common.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Models.V1
{
    public class ErrorModel
    {
        /// <summary>
        /// Newtonsoft writes the enum member's name, not its number; Type has no setter, so only
        /// the constructor fixes it.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ApiErrorType Type { get; }

        public HttpStatusCode StatusCode { get; set; }

        public object Data { get; set; }

        public string Description { get; set; }

        public ErrorModel(ApiErrorType type, object data, string description = null)
            : this(type, data, type.GetHttpStatusCode(), description)
        {
        }

        public ErrorModel(ApiErrorType type, object data, HttpStatusCode statusCode, string description)
        {
            Type = type;
            StatusCode = statusCode;
            Data = data;
            Description = description;
        }

        /// <summary>
        /// Business method to generate a new Error 500.
        /// </summary>
        /// <param name="message">The content of the field description.</param>
        /// <returns>A new Error 500 with <paramref name="message"/> as description.</returns>
        public static ErrorModel AsInternalServerError(string message)
        {
            // Passes no data and lets the UnexpectedFatalError mapping pick the status.
            return new ErrorModel(ApiErrorType.UnexpectedFatalError, null, message);
        }
    }
}
