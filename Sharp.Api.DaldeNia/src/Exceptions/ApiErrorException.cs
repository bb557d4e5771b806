using System;
using Lantedor.LicensePlateManagement.Sharp.Common.Enumerations;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Exceptions
{
    /// <summary>
    /// An API error of a known <see cref="ApiErrorType"/> (which names its HTTP status), with a description
    /// and the data (e.g. the request's address) it is about.
    /// </summary>
    public class ApiErrorException : Exception
    {
        public ApiErrorException(ApiErrorType errorCode)
            : this(errorCode, null, null, null)
        {
        }

        public ApiErrorException(ApiErrorType errorCode, string description, object errorData, Exception innerException)
            : base($"{errorCode}: {description} {errorData}", innerException)
        {
            ErrorCode = errorCode;
            Description = description;
            ErrorData = errorData;
        }

        public string Description { get; }

        public ApiErrorType ErrorCode { get; }

        public object ErrorData { get; }
    }
}
