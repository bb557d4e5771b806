/*
 * Lists the controllers that a ControllerVersion can name, numbered 0 to 3 in the order declared.
 */
namespace Lantedor.LicensePlateManagement.Protocol.Common.Capabilities
{
    public enum Controller
    {
        ClockSync,
        Configuration,
        Connectivity,
        Read
    }
}
