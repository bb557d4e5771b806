using System;

namespace Lantedor.Diagnostics.Logging.Core
{
    /// <summary>
    /// Provides data for the logger added event
    /// </summary>
    public class LoggerAddedEventArgs : EventArgs
    {
        public Logger Logger { get; private set; }

        /// <summary>
        /// LoggerAddedEventArgs constructor
        /// </summary>
        /// <param name="logger">Corresponding logger.</param>
        public LoggerAddedEventArgs(Logger logger)
        {
            Logger = logger;
        }
    }
}
