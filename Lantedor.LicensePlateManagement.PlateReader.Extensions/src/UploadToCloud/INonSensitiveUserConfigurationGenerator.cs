/*
 * Declares a single operation that produces a configuration as a string.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.UploadToCloud
{
    public interface INonSensitiveUserConfigurationGenerator
    {
        string Generate();
    }
}
