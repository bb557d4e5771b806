/*
 * Frees disk space with a DiskSpaceFreed result, or calculates reclaimable space as a long.
 */
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.IO
{
    public interface IDiskManagement
    {
        DiskSpaceFreed FreeSpaceOnDisk();

        long CalculateReclaimableDiskSpace();
    }
}
