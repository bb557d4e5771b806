namespace QualaZo.Tools.Cuistot.Common.Logging
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    /// <summary>
    ///     Interface used by classes that require to log information at multiple severity levels.
    /// </summary>
    public interface ILog
    {
        /// <summary>
        ///     Produces a log entry at the critical log level.
        /// </summary>
        /// <remarks>
        /// Note that the only C# and JSON supported types are string, int, long, double, version
        /// database does not support arrays. Support has to be added for new type.
        /// </remarks>
        /// <param name="criticalMessage">The message.</param>
        /// <param name="exception">The exception, if one occurred; <c>null</c> otherwise.</param>
        /// <param name="additionalInfo">The additional information.</param>
        /// <param name="method">The method in the source file where the information has been obtained.</param>
        /// <param name="line">The line in the source file where the information has been obtained.</param>
        /// <param name="sourceFile">The source code file where the information has been obtained.</param>
        void Critical(string criticalMessage, Exception exception = null,
            IDictionary<string, object> additionalInfo = null,
            [CallerMemberName]string method = null, [CallerLineNumber]int line = 0, [CallerFilePath]string sourceFile = null);

        /// <summary>
        ///     Produces a log entry at the error log level.
        /// </summary>
        /// <param name="errorMessage">The message.</param>
        /// <param name="exception">The exception, if one occurred; <c>null</c> otherwise.</param>
        /// <param name="additionalInfo">The additional information.</param>
        /// <param name="method">The method in the source file where the information has been obtained.</param>
        /// <param name="line">The line in the source file where the information has been obtained.</param>
        /// <param name="sourceFile">The source code file where the information has been obtained.</param>
        void Error(string errorMessage, Exception exception = null,
            IDictionary<string, object> additionalInfo = null,
            [CallerMemberName]string method = null, [CallerLineNumber]int line = 0, [CallerFilePath]string sourceFile = null);

        /// <summary>
        ///     Produces a log entry at the informational log level.
        /// </summary>
        /// <param name="informativeMessage">The message.</param>
        /// <param name="additionalInfo">The additional information.</param>
        /// <param name="method">The method in the source file where the information has been obtained.</param>
        /// <param name="line">The line in the source file where the information has been obtained.</param>
        /// <param name="sourceFile">The source code file where the information has been obtained.</param>
        void Information(string informativeMessage, IDictionary<string, object> additionalInfo = null,
            [CallerMemberName]string method = null, [CallerLineNumber]int line = 0, [CallerFilePath]string sourceFile = null);

        /// <summary>
        ///     Produces a log entry at the performance log level.
        /// </summary>
        /// <param name="performanceMessage">The message.</param>
        /// <param name="startedAt">The time at which the code measured by the performance started its execution.</param>
        /// <param name="elapsedTime">The elapsed time.</param>
        /// <param name="additionalInfo">The additional information.</param>
        /// <param name="method">The method in the source file where the information has been obtained.</param>
        /// <param name="line">The line in the source file where the information has been obtained.</param>
        /// <param name="sourceFile">The source code file where the information has been obtained.</param>
        void Performance(
            string performanceMessage,
            DateTimeOffset startedAt,
            TimeSpan elapsedTime,
            IDictionary<string, object> additionalInfo = null,
            [CallerMemberName]string method = null, [CallerLineNumber]int line = 0, [CallerFilePath]string sourceFile = null);

        /// <summary>
        ///     Produces a log entry at the verbose log level.
        /// </summary>
        /// <param name="traceMessage">The message.</param>
        /// <param name="additionalInfo">The additional information.</param>
        /// <param name="method">The method in the source file where the information has been obtained.</param>
        /// <param name="line">The line in the source file where the information has been obtained.</param>
        /// <param name="sourceFile">The source code file where the information has been obtained.</param>
        void Trace(string traceMessage, IDictionary<string, object> additionalInfo = null,
                    [CallerMemberName]string method = null, [CallerLineNumber]int line = 0, [CallerFilePath]string sourceFile = null);

        /// <summary>
        ///     Produces a log entry at the warning log level.
        /// </summary>
        /// <param name="warningMessage">The message.</param>
        /// <param name="additionalInfo">The additional information.</param>
        /// <param name="method">The method in the source file where the information has been obtained.</param>
        /// <param name="line">The line in the source file where the information has been obtained.</param>
        /// <param name="sourceFile">The source code file where the information has been obtained.</param>
        void Warning(string warningMessage, IDictionary<string, object> additionalInfo = null,
            [CallerMemberName]string method = null, [CallerLineNumber]int line = 0, [CallerFilePath]string sourceFile = null);
    }
}
