using System;
using Lantedor.LicensePlateManagement.Protocol.Common.Helpers;
using Newtonsoft.Json;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion
{
    /// <summary>
    /// Protocol clock synchronization response.
    /// </summary>
    public class ClockSyncResponse : IResponse
    {
        /// <summary>
        /// Current time on the server, in UTC.
        /// </summary>
        public DateTime? CurrentServerTimeUtc { get; set; }

        /// <summary>
        /// Error message received if the request failed.
        /// </summary>
        [JsonProperty]
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// If the request failed or not.
        /// </summary>
        [JsonProperty]
        public bool Failed { get; private set; }

        /// <summary>
        /// Http response code error if failed
        /// </summary>
        public int HttpErrorCode { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public ClockSyncResponse()
        {

        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="currentServerTimeUtc">Current time on the server.</param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="failed">Flag to indicate success or failure of request.</param>
        /// <param name="httpErrorCode">Http error code.</param>
        public ClockSyncResponse(DateTime currentServerTimeUtc, string errorMessage, bool failed, int httpErrorCode)
        {
            CurrentServerTimeUtc = currentServerTimeUtc;
            ErrorMessage = errorMessage;
            Failed = failed;
            HttpErrorCode = httpErrorCode;
        }
    }
}
