/*
 * Names the kinds of client application a plate reader can serve.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface
{
    public enum ClientApplicationType
    {
        DaldeNia,
        Portal,
        Extension,
        PlateReader,
        Configuration
    }
}
