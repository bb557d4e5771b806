/*
 * Attaches an HTTP status code to enum fields; ApiErrorTypeExtensions reads it back by reflection
 * to map each ApiErrorType to a status.
 */
namespace QualaZo.Tools.Cuistot.Common.Attributes
{
    using System;
    using System.Net;

    [AttributeUsage(AttributeTargets.Field)]
    public class ApiErrorTypeMetadataAttribute : Attribute
    {
        public HttpStatusCode StatusCode { get; set; }

        public ApiErrorTypeMetadataAttribute(HttpStatusCode statusCode)
        {
            this.StatusCode = statusCode;
        }
    }
}
