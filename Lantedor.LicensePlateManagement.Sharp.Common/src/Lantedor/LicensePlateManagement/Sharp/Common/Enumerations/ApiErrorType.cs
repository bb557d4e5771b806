/*
 * API error kinds, each paired by ApiErrorTypeMetadata with an HTTP status. Numbers are explicit,
 * so a new kind needs a new number. Several kinds share BadRequest or InternalServerError, so a
 * status alone does not identify the error.
 */
using System.Net;
using Lantedor.LicensePlateManagement.Sharp.Common.Attributes;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Enumerations
{
    public enum ApiErrorType
    {
        [ApiErrorTypeMetadata(HttpStatusCode.OK)]
        None = 0,
        //Bad request
        [ApiErrorTypeMetadata(HttpStatusCode.BadRequest)]
        InputValidationError = 1,
        [ApiErrorTypeMetadata(HttpStatusCode.BadRequest)]
        MalformedJsonPatch = 2,
        [ApiErrorTypeMetadata(HttpStatusCode.BadRequest)]
        ModelValidationFailed = 3,
        //Not found
        [ApiErrorTypeMetadata(HttpStatusCode.NotFound)]
        EntityNotFound = 4,
        [ApiErrorTypeMetadata(HttpStatusCode.BadRequest)]
        DiskSpaceException = 5,
        //Internal server error
        [ApiErrorTypeMetadata(HttpStatusCode.InternalServerError)]
        EntityInsertionFailed = 6,
        [ApiErrorTypeMetadata(HttpStatusCode.InternalServerError)]
        EntityUpdateFailed = 7,
        [ApiErrorTypeMetadata(HttpStatusCode.InternalServerError)]
        UnexpectedFatalError = 8,
        [ApiErrorTypeMetadata(HttpStatusCode.BadGateway)]
        BadGateway = 9,
        [ApiErrorTypeMetadata(HttpStatusCode.InternalServerError)]
        KeyVaultError = 10,
        /// <summary>
        /// 906 and 907 are integers cast to HttpStatusCode and match no named member of that enum.
        /// </summary>
        [ApiErrorTypeMetadata((HttpStatusCode)906)]
        TokenExpired = 11,
        [ApiErrorTypeMetadata((HttpStatusCode)907)]
        TokenSignatureInvalid = 12
    }
}
