using System;
using System.Diagnostics;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger.Interfaces;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Logger
{
    /// <summary>
    /// Creates the loggers of the client objects through the factory given by the integrator,
    /// or through <see cref="Trace"/> until one is given.
    /// </summary>
    internal static class LoggerFactory
    {
        private static ILoggerFactory s_loggerFactory;

        public static void Initialize(ILoggerFactory loggerFactory)
        {
            s_loggerFactory = loggerFactory;
        }

        public static ILogger CreateLogger(object source, Guid unitId = default(Guid))
        {
            string sourceName = source is Guid ? source.ToString() : source?.GetType().Name;
            return s_loggerFactory?.CreateLogger(sourceName, unitId) ?? new TraceLogger(sourceName, unitId);
        }

        private sealed class TraceLogger : ILogger
        {
            private readonly string m_prefix;

            public TraceLogger(string sourceName, Guid unitId)
            {
                m_prefix = unitId == Guid.Empty ? sourceName : $"{sourceName} [{unitId}]";
            }

            public void TraceEvent(LoggerEvent loggerEvent, string message)
            {
                Trace.WriteLine($"{loggerEvent}: {m_prefix}: {message}");
            }
        }
    }
}
