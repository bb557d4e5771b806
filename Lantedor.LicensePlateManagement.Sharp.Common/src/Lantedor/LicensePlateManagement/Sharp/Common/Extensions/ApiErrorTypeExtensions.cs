/*
 * Maps an ApiErrorType value to the HTTP status code in the ApiErrorTypeMetadata attribute on its
 * enum field.
 */
using System.Linq;
using System.Net;
using System.Reflection;
using Lantedor.LicensePlateManagement.Sharp.Common.Attributes;
using Lantedor.LicensePlateManagement.Sharp.Common.Enumerations;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Extensions
{
    public static class ApiErrorTypeExtensions
    {
        public static HttpStatusCode GetHttpStatusCode(this ApiErrorType errorType)
        {
            // A field without the attribute yields BadRequest.
            return ExtractAttribute(errorType)?.StatusCode ?? HttpStatusCode.BadRequest;
        }

        private static ApiErrorTypeMetadataAttribute ExtractAttribute(ApiErrorType errorType)
        {
            // Finds the field whose name equals the value's ToString text; a value with no named
            // field, such as an undefined number, finds no match, and First throws
            // InvalidOperationException.
            var memInfo = errorType.GetType().GetTypeInfo().DeclaredMembers.First(m => m.Name == errorType.ToString());

            return (ApiErrorTypeMetadataAttribute) (memInfo.GetCustomAttributes(typeof(ApiErrorTypeMetadataAttribute)).FirstOrDefault());
        }
    }
}
