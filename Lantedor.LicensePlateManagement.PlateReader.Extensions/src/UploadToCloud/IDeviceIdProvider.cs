namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.UploadToCloud
{
    public interface IDeviceIdProvider
    {
        /// <summary>
        /// Return cloud device ID
        /// </summary>
        /// <returns></returns>
        string GetDeviceId();
    }
}
