namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Extensions
{
    using System.Diagnostics;
    using Infrastructure;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Http.Extensions;

    internal static class HttpRequestExtensions
    {
        public static void TraceRequest(this HttpRequest request)
        {
            TraceRequest(request, string.Empty);
        }

        public static void TraceRequest(this HttpRequest request, string body)
        {
            if (string.IsNullOrEmpty(body))
            {
                Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "{0} {1}", request.Method, request.GetDisplayUrl());
            }
            else
            {
                Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "{0} {1} {2}", request.Method, request.GetDisplayUrl(), body);
            }
        }
    }
}
