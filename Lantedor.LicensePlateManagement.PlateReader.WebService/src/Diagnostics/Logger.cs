namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Diagnostics
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Defines a proxy to the log services and also defines the channel information allowing to route different types
    /// messages to different listeners.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Gets the TraceSource for the current <see cref="AppDomain"/>.
        /// </summary>
        public static TraceSource Current { get; private set; }

        static Logger()
        {
            Current = new TraceSource("PlateReader.WebService", SourceLevels.All);
        }
    }
}
