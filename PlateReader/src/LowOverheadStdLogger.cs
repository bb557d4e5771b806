/*
 * Forwards error, warning and performance messages from one source to the shared Logger.Log and
 * puts the prefix in front of each message. SourceName and Prefix come from the base constructor
 * and are used on every call. One error path also calls the base class's BackupAllOnce after it
 * logs.
 */
namespace Lantedor.LicensePlateManagement.PlateReader
{
    /// <summary>
    /// Standard logger for low overhead logging.
    /// </summary>
    internal class LowOverheadStdLogger : LowOverheadLogger
    {
        #region Constructors

        /// <summary>
        /// Creates a standard logger for the given source and prefix.
        /// </summary>
        /// <param name="sourceName">Name of the logging source</param>
        /// <param name="prefix">Prefix added to every message</param>
        public LowOverheadStdLogger(string sourceName, string prefix) : base(sourceName, prefix)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Logs error messages.
        /// </summary>
        /// <param name="message">Message to be logged</param>
        /// <param name="exception">Exception to be logged</param>
        public override void LogError(string message, System.Exception exception)
        {
            // The logged text is Prefix, one space, then message, so prefix "[PR]" with message
            // "timeout" gives "[PR] timeout". A null message still gives the prefix and a trailing
            // space, because C# concatenation treats null as empty.
            Logger.Log.LogError(SourceName, Prefix + " " + message, exception);
        }

        /// <summary>
        /// Logs error messages and then create a copy of all log files once.
        /// </summary>
        /// <param name="message">Message to be logged</param>
        /// <param name="exception">Exception to be logged</param>
        /// <param name="errorMessage">Error message to use in file name</param>
        public override void LogErrorAndBackupOnce(string message, System.Exception exception, string errorMessage)
        {
            // The error is handed to the log before BackupAllOnce runs. errorMessage goes only to
            // the backup and never appears in the logged text.
            Logger.Log.LogError(SourceName, Prefix + " " + message, exception);
            BackupAllOnce(errorMessage);
        }

        /// <summary>
        /// Logs performance messages.
        /// </summary>
        /// <param name="message">Message to be logged</param>
        public override void LogPerformance(string message)
        {
            Logger.Log.LogPerformance(SourceName, Prefix + " " + message);
        }

        /// <summary>
        /// Logs warning messages.
        /// </summary>
        /// <param name="message">Message to be logged</param>
        /// <param name="exception">Exception to be logged</param>
        public override void LogWarning(string message, System.Exception exception)
        {
            // Warnings use the same prefix-and-space text as errors and pass the exception on
            // separately.
            Logger.Log.LogWarning(SourceName, Prefix + " " + message, exception);
        }

        protected override void BackupFileForErrorCondition(string errorMessage) { }

        #endregion
    }
}
