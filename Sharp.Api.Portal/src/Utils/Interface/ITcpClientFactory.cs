namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils.Interface
{
    /// <summary>
    /// Makes <see cref="ITcpClient"/> instances.
    /// </summary>
    public interface ITcpClientFactory
    {
        ITcpClient Create();
    }
}
