using Lantedor.LicensePlateManagement.Protocol.Common.Helpers;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion
{
    /// <summary>
    /// Protocol Read response.
    /// </summary>
    public class ReadResponse : IResponse
    {
        /// <summary>
        /// Error message received if the request failed.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// If the request failed or not.
        /// </summary>
        public bool Failed { get; set; }

        /// <summary>
        /// Http response code error if failed
        /// </summary>
        public int HttpErrorCode { get; set; }
    }
}
