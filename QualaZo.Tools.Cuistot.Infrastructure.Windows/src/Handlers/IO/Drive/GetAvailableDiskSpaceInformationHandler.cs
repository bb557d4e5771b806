/*
 * Returns the free bytes of the drive holding DiskPath, or -1 when no ready drive matches its
 * root.
 */
using System;
using System.IO;
using System.Linq;
using QualaZo.Tools.Cuistot.Application.Requests.IO.Drive;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.IO.Drive
{
    public class GetAvailableDiskSpaceInformationHandler : RequestHandler<GetAvailableDiskSpaceInformationRequest, long>
    {
        protected override long Handle(GetAvailableDiskSpaceInformationRequest request)
        {
            // Root.Name turns C:\data\x into C:\, the same form as DriveInfo.Name; the comparison
            // that follows ignores case.
            string driveName = new DirectoryInfo(request.DiskPath).Root.Name;
            return DriveInfo.GetDrives().FirstOrDefault(drive => drive.IsReady && string.Equals(drive.Name, driveName, StringComparison.OrdinalIgnoreCase))?.TotalFreeSpace ?? -1;
        }
    }
}
