using System;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Logger.Interfaces
{
    /// <summary>
    /// Creates the loggers of the client; the integrator hands one to <c>SecurityCenterClientFactory</c>.
    /// </summary>
    public interface ILoggerFactory
    {
        ILogger CreateLogger(string sourceName, Guid unitId);
    }
}
