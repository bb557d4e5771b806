/*
 * Hands the HAL service's log entries to the Lantedor logger service (Logger.Common's Log).
 */
using System;
using Sharp.Logger.Client;

namespace Lantedor.Sharp.Hal
{
    public class LogAdapter : ILog
    {
        public void LogDebug(string source, string message, Exception exception)
        {
            Lantedor.LicensePlateManagement.Logger.Log.LogDebug(source, message, exception);
        }

        public void LogError(string source, string message, Exception exception)
        {
            Lantedor.LicensePlateManagement.Logger.Log.LogError(source, message, exception);
        }

        public void LogInformation(string source, string message)
        {
            Lantedor.LicensePlateManagement.Logger.Log.LogInformation(source, message);
        }

        public void LogWarning(string source, string message, Exception exception)
        {
            Lantedor.LicensePlateManagement.Logger.Log.LogWarning(source, message, exception);
        }

        public void RegisterSourceIfNecessary(string sourceName, bool isActive)
        {
            Lantedor.LicensePlateManagement.Logger.Log.RegisterSourceIfNecessary(sourceName, isActive);
        }
    }
}
