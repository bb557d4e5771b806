namespace QualaZo.Tools.Cuistot.Common.Logging
{
    using System;
    using Enumerations;

    public interface ILogConfig
    {
        /// <summary>
        ///     Gets the logging level.
        /// </summary>
        LogLevel GetLogLevel();

        /// <summary>
        ///     Gets the time at which the event took place.
        /// </summary>
        DateTimeOffset GetTimeOfEvent();
    }
}
