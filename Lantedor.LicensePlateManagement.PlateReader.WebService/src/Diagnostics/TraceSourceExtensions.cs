using System.Diagnostics;

namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Diagnostics
{
    public static class TraceSourceExtensions
    {
        /// <summary>
        /// Traces a warning message.
        /// </summary>
        public static void TraceWarning(this TraceSource traceSource, string message)
        {
            traceSource.TraceEvent(TraceEventType.Warning, 0, message);
        }
    }
}
