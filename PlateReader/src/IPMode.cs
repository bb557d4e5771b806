/*
 * Enumerates address modes: none, DHCP-assigned or statically configured.
 */
namespace Lantedor.LicensePlateManagement.PlateReader
{
    internal enum IPMode
    {
        None,
        Dhcp,
        Static
    }
}
