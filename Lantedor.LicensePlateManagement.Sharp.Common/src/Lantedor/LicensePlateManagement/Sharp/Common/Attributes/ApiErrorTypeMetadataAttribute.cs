/*
 * Tags an enum field with the HTTP status code that GetHttpStatusCode returns for it; only fields
 * may carry it.
 */
using System;
using System.Net;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Attributes
{
    [AttributeUsage(AttributeTargets.Field)]
    public class ApiErrorTypeMetadataAttribute : Attribute
    {
        public HttpStatusCode StatusCode { get; set; }

        public ApiErrorTypeMetadataAttribute(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
        }
    }
}
