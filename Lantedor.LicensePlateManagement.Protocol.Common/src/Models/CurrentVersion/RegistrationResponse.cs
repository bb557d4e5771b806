using System;
using Lantedor.LicensePlateManagement.Protocol.Common.Helpers;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion
{
    /// <summary>
    /// Protocol RegistrationResponse type.
    /// </summary>
    public class RegistrationResponse : IResponse
    {
        /// <summary>
        /// Error message received if registration failed.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// If registration failed or not.
        /// </summary>
        public bool Failed { get; set; }

        /// <summary>
        /// Http response code error if failed
        /// </summary>
        public int HttpErrorCode { get; set; }

        /// <summary>
        /// Flag used to signal unit that we should no longer retry to register because of a non recoverable issue.
        /// </summary>
        public bool StopRetrying { get; set; }

        /// <summary>
        /// UnitId guid.
        /// </summary>
        public Guid UnitId { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public RegistrationResponse()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="failed">Flag to indicate success or failure of request.</param>
        /// <param name="httpErrorCode">Http error code.</param>
        /// <param name="stopRetrying">Flag to indicate the unit that it should not retry to register anymore.</param>
        /// <param name="unitId">The server generated unit's id.</param>
        public RegistrationResponse(string errorMessage, bool failed, int httpErrorCode, bool stopRetrying, Guid unitId)
        {
            ErrorMessage = errorMessage;
            Failed = failed;
            HttpErrorCode = httpErrorCode;
            StopRetrying = stopRetrying;
            UnitId = unitId;
        }
    }
}
