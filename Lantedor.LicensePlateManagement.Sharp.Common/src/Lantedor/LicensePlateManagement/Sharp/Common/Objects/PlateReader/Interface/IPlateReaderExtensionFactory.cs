/*
 * Creates plate reader extensions either from a configuration entry plus a file system or from a
 * name and version; both overloads take a log source.
 */
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface
{
    public interface IPlateReaderExtensionFactory
    {
        IPlateReaderExtension CreateExtension(Extension ext, IFileSystem fileSystem, string logSource);

        IPlateReaderExtension CreateExtension(string name, string version, string logSource);
    }
}
