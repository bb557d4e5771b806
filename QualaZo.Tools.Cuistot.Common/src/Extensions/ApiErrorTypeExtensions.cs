/*
 * Maps an ApiErrorType to an HTTP status by finding the enum member whose name matches the value
 * and reading its ApiErrorTypeMetadataAttribute.
 */
using System.Linq;
using System.Net;
using System.Reflection;
using QualaZo.Tools.Cuistot.Common.Attributes;
using QualaZo.Tools.Cuistot.Common.Enumerations;

namespace QualaZo.Tools.Cuistot.Common.Extensions
{
    public static class ApiErrorTypeExtensions
    {
        public static HttpStatusCode GetHttpStatusCode(this ApiErrorType errorType)
        {
            ApiErrorTypeMetadataAttribute attribute = ExtractAttribute(errorType);

            return attribute?.StatusCode ?? HttpStatusCode.BadRequest; // BadRequest if no status code has been assigned
        }

        private static ApiErrorTypeMetadataAttribute ExtractAttribute(ApiErrorType errorType)
        {
            // Members are looked up by the ToString name, so an undefined value such as
            // (ApiErrorType)99 gives "99", matches no member, and First throws
            // InvalidOperationException.
            return errorType.GetType().GetTypeInfo().DeclaredMembers.First(m => m.Name == errorType.ToString()).GetCustomAttributes(typeof(ApiErrorTypeMetadataAttribute)).FirstOrDefault() as ApiErrorTypeMetadataAttribute;
        }
    }
}
