/*
 * The logger client interface (Sharp.Logger.Client, the namespace the HAL helpers and DualH264Streamer import): what the
 * HAL service's Log hands its entries to.
 */
using System;

namespace Sharp.Logger.Client
{
    public interface ILog
    {
        void LogDebug(string source, string message, Exception exception);
        void LogError(string source, string message, Exception exception);
        void LogInformation(string source, string message);
        void LogWarning(string source, string message, Exception exception);
        void RegisterSourceIfNecessary(string sourceName, bool isActive);
    }
}
