namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    /// <summary>
    /// Settings of one extension, kept serialized in User.config under the extension's Guid.
    /// </summary>
    public interface IExtensionSettings
    {
        string Serialize();
    }
}
