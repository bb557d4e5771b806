using System;
using Log = Lantedor.LicensePlateManagement.Logger.Log;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger.Interfaces;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models.LpmProtocol
{
    /// <summary>
    /// The logger factory LpmProtocolManager hands to the LPM protocol client: the client's traces go to
    /// the Sharp log, under the client's source name.
    /// </summary>
    public class LoggerFactory : ILoggerFactory
    {
        public ILogger CreateLogger(string sourceName, Guid unitId) => new SharpLogger(sourceName);

        private sealed class SharpLogger : ILogger
        {
            private readonly string m_sourceName;

            public SharpLogger(string sourceName)
            {
                m_sourceName = sourceName;
            }

            public void TraceEvent(LoggerEvent loggerEvent, string message)
            {
                switch (loggerEvent)
                {
                    case LoggerEvent.Debug:
                        Log.LogDebug(m_sourceName, message);
                        break;
                    case LoggerEvent.Warning:
                        Log.LogWarning(m_sourceName, message);
                        break;
                    case LoggerEvent.Error:
                        Log.LogError(m_sourceName, message);
                        break;
                    case LoggerEvent.Performance:
                        Log.LogPerformance(m_sourceName, message);
                        break;
                    default:
                        Log.LogInformation(m_sourceName, message);
                        break;
                }
            }
        }
    }
}
