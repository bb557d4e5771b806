/*
 * Only Patroller is numbered explicitly; the rest count up from it, so SharpOS is 6.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
    public enum ApplicationType
    {
        Patroller = 0,
        UpdaterService,
        PlateReaderServer,
        SharpFirmware,
        Unsupported,
        WebUpdater,
        SharpOS
    }
}
