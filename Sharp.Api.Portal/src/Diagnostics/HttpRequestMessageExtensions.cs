using System.Diagnostics;
using System.Net.Http;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics
{
    /// <summary>
    /// Collects extension methods for the <see cref="HttpRequestMessage"/>.
    /// </summary>
    internal static class HttpRequestMessageExtensions
    {
        /// <summary>
        /// Traces the specified request.
        /// </summary>
        public static void TraceRequest(this HttpRequestMessage request)
        {
            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "{0} {1}", request.Method, request.RequestUri);
        }
    }
}
