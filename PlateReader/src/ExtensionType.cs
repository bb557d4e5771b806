/*
 * Enumerates the kinds of extension, including None, Mobile and FTP.
 */
namespace Lantedor.LicensePlateManagement.PlateReader
{
    internal enum ExtensionType
    {
        None,
        Mobile,
        SecurityCenter,
        FTP
    }
}
