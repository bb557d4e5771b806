namespace Lantedor.LicensePlateManagement.Protocol.Client.Logger.Interfaces
{
    /// <summary>
    /// Kind of event traced by the client.
    /// </summary>
    public enum LoggerEvent
    {
        Debug,
        Information,
        Warning,
        Error,
        Performance
    }
}
