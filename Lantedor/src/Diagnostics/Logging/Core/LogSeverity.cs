using System;

namespace Lantedor.Diagnostics.Logging.Core
{
    /// <summary>
    /// Defines the set of severities for log entires.
    /// </summary>
    [Flags]
    public enum LogSeverity
    {
        /// <summary>
        /// Default severity value. Invalid logging value.
        /// </summary>
        None = 0,

        /// <summary>
        /// Detailled logging, usefull for debugging.
        /// </summary>
        Debug = 1,

        /// <summary>
        /// Logging time taken between core operations.
        /// </summary>
        Performance = 2,

        /// <summary>
        /// System Information message.
        /// </summary>
        Information = 4,

        /// <summary>
        /// System Warning that should be checked after release.
        /// </summary>
        Warning = 8,

        /// <summary>
        /// System Error that requires a fix.
        /// </summary>
        Error = 16,

        /// <summary>
        /// System error that requires the system to halt. This is higher severity than an Error.
        /// </summary>
        Fatal = 32,

        /// <summary>
        /// Every Standard (Production) Trace in this enumeration.
        /// </summary>
        All = None | Information | Warning | Error | Fatal,

        /// <summary>
        /// Every Trace in this enumeration.
        /// </summary>
        Full = None | Debug | Performance | Information | Warning | Error | Fatal
    }
}
