using System.Diagnostics;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Integration.Diagnostics
{
    /// <summary>
    /// The logger of @Sharp.
    /// </summary>
    public static class Logger
    {
        #region Properties

        /// <summary>
        /// Gets the current instance of the default TraceSource.
        /// </summary>
        public static TraceSource Current { get; private set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Create default trace source
        /// </summary>
        static Logger()
        {
            Current = new TraceSource("Api.Integration", SourceLevels.All);
        }

        #endregion
    }
}
