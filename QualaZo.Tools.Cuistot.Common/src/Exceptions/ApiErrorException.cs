/*
 * Exception carrying an ApiErrorType, an optional description and optional error data; the shorter
 * constructors chain down to the four-argument one, which builds the message text.
 */
namespace QualaZo.Tools.Cuistot.Common.Exceptions
{
    using System;
    using Enumerations;
    using Newtonsoft.Json;

    public class ApiErrorException : Exception
    {
        #region Properties

        public string Description { get; }

        public ApiErrorType ErrorCode { get; }

        public object ErrorData { get; }

        #endregion Properties

        #region Constructors

        public ApiErrorException(ApiErrorType errorCode) : this(errorCode, null, null)
        {
        }

        public ApiErrorException(ApiErrorType errorCode, object errorData) : this(errorCode, null, errorData)
        {
        }

        public ApiErrorException(ApiErrorType errorCode, string description, object errorData) : this(errorCode, description, errorData, null)
        {
        }

        /// <summary>
        /// The message joins code, description and data: EntityNotFound with no description and
        /// null data gives "EntityNotFound:  Unspecified cause"; with data new { Id = 5 } the tail
        /// becomes {"Id":5} through JsonConvert.
        /// </summary>
        public ApiErrorException(ApiErrorType errorCode, string description, object errorData, Exception innerException)
            : base(
                $"{errorCode.ToString()}: {(string.IsNullOrWhiteSpace(description) ? string.Empty : description)} {(errorData == null ? "Unspecified cause" : JsonConvert.SerializeObject(errorData))}", innerException)
        {
            this.ErrorCode = errorCode;
            this.Description = description;
            this.ErrorData = errorData;
        }

        #endregion Constructors
    }
}
