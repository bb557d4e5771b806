namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Models.V1
{
    using System.Net;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Sharp.Common.Enumerations;
    using Sharp.Common.Extensions;

    public class ErrorModel
    {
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
        /// Represents the error type
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ApiErrorType Type { get; }

        /// <summary>
        /// Http status code
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// More data depending on the type of the error. When multiple errors are combined, should appear here
        /// </summary>
        public object Data { get; set; }

        /// <summary>
        /// Error Description, usually for developers only
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Used internaly for handling error exception at the middleware level.
        /// </summary>
        public static ErrorModel AsInternalServerError(string message)
        {
            return new ErrorModel(ApiErrorType.InternalServerError, null, message);
        }
    }
}
