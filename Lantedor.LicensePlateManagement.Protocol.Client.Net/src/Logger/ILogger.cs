namespace Lantedor.LicensePlateManagement.Protocol.Client.Logger.Interfaces
{
    /// <summary>
    /// Traces the events of one client object.
    /// </summary>
    public interface ILogger
    {
        void TraceEvent(LoggerEvent loggerEvent, string message);
    }
}
