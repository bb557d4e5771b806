/*
 * Exposes one shared TraceSource named "assembly" with all levels enabled, created once by the
 * static constructor.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Infrastructure
{
    using System.Diagnostics;

    public static class Logger
    {
        public static TraceSource Current { get; }

        static Logger()
        {
            Current = new TraceSource("assembly", SourceLevels.All);
        }
    }
}
