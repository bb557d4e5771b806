namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Extensions
{
    using System.Diagnostics;
    using System.Net.Http;
    using Lantedor.LicensePlateManagement.PlateReader.Api.Integration.Diagnostics;

    internal static class HttpRequestExtensions
    {
        public static void TraceRequest(this HttpRequestMessage request)
        {
            TraceRequest(request, string.Empty);
        }

        public static void TraceRequest(this HttpRequestMessage request, string body)
        {
            if (string.IsNullOrEmpty(body))
            {
                Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "{0} {1}", request.Method, request.RequestUri);
            }
            else
            {
                Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "{0} {1} {2}", request.Method, request.RequestUri, body);
            }
        }
    }
}
