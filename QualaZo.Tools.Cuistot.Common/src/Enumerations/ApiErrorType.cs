/*
 * Enumerates the error kinds the API reports, each tagged through ApiErrorTypeMetadataAttribute
 * with the HTTP status that GetHttpStatusCode returns for it. The numeric values are explicit, so
 * reordering members keeps their codes; a member left without the attribute would map to
 * BadRequest.
 */
namespace QualaZo.Tools.Cuistot.Common.Enumerations
{
    using System.Net;
    using Attributes;

    /// <summary>
    ///     List of different native error codes that the API can return along with an error message that explains why that
    ///     error was returned. For example, the <see cref="InputValidationError"/> error code will be returned when the <see cref="Exceptions.ApiErrorException"/>
    ///     has been thrown.
    /// </summary>
    public enum ApiErrorType
    {
        /// <summary>
        /// None is tagged OK, so GetHttpStatusCode yields 200 for the default value of the enum.
        /// </summary>
        [ApiErrorTypeMetadata(HttpStatusCode.OK)] None = 0,

        [ApiErrorTypeMetadata(HttpStatusCode.BadRequest)]
        InputValidationError = 1,

        [ApiErrorTypeMetadata(HttpStatusCode.BadRequest)]
        MalformedJsonPatch = 2,

        [ApiErrorTypeMetadata(HttpStatusCode.BadRequest)]
        ModelValidationFailed = 3,

        [ApiErrorTypeMetadata(HttpStatusCode.NotFound)]
        EntityNotFound = 4,

        [ApiErrorTypeMetadata(HttpStatusCode.BadRequest)]
        CookbookCannotBeCanceled = 5,

        [ApiErrorTypeMetadata(HttpStatusCode.BadRequest)]
        CookbookDownloadCannotBeRescheduled = 6,

        [ApiErrorTypeMetadata(HttpStatusCode.BadRequest)]
        CookbookExecutionCannotBeRescheduled = 7,

        /// <summary>
        /// DiskSpaceException maps to 400 like the input errors, not to 500.
        /// </summary>
        [ApiErrorTypeMetadata(HttpStatusCode.BadRequest)]
        DiskSpaceException = 8,

        [ApiErrorTypeMetadata(HttpStatusCode.InternalServerError)]
        EntityInsertionFailed = 9,

        [ApiErrorTypeMetadata(HttpStatusCode.InternalServerError)]
        EntityUpdateFailed = 10,

        [ApiErrorTypeMetadata(HttpStatusCode.InternalServerError)]
        UnexpectedFatalError = 11,

        [ApiErrorTypeMetadata(HttpStatusCode.BadGateway)]
        BadGateway = 12,

        [ApiErrorTypeMetadata(HttpStatusCode.InternalServerError)]
        KeyVaultError = 13,

        /// <summary>
        /// Codes 906 and 907 are not named HttpStatusCode members, so they are cast from int; the
        /// enum can hold any int value.
        /// </summary>
        [ApiErrorTypeMetadata((HttpStatusCode)906)]
        TokenExpired = 14,
        
        [ApiErrorTypeMetadata((HttpStatusCode)907)]
        TokenSignatureInvalid = 15,

        [ApiErrorTypeMetadata(HttpStatusCode.Conflict)]
        Conflict = 16,

        /// <summary>
        /// 422 is also written as a cast from int rather than as a named member.
        /// </summary>
        [ApiErrorTypeMetadata((HttpStatusCode)422)]
        UnprocessableEntity = 17,

        [ApiErrorTypeMetadata(HttpStatusCode.InternalServerError)]
        DatabaseError = 18,

        [ApiErrorTypeMetadata(HttpStatusCode.InternalServerError)]
        RepositoryOperation = 19,

        [ApiErrorTypeMetadata(HttpStatusCode.InternalServerError)]
        InstructionLogicError = 20
    }
}
