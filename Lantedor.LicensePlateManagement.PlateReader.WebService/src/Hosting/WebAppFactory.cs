/*
 * Builds the IWebApp for a given configuration; constructing PlateReaderWebApp immediately starts
 * the OWIN host on the configured primary and secondary URLs.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Hosting
{
    using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Entities;
    using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
    using global::Sharp.Interfaces;

    public static class WebAppFactory
    {
        public static IWebApp CreateWebApp(IFileSystem fileSystem, ICertificateManager certificateManager, IWebAppConfig appConfig)
            => new PlateReaderWebApp(appConfig);
    }
}
