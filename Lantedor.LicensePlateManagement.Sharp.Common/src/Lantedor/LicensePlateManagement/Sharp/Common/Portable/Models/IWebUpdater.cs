/*
 * Contract for web software updates: it gets and uploads the product version and runs a transfer
 * bracketed by prepare and complete calls. Named files are created, written in chunks of a given
 * length and closed, and it also covers a server start and an update check.
 */
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Portable.Models
{
    public interface IWebUpdater
    {
        void UploadProductVersion(string productVersion);

        string GetProductVersion();

        void PrepareTransferForUpdate(UpdateInfo updateInfo);

        void CompleteTransferForUpdate(UpdateInfo updateInfo);

        void CreateNewFile(UpdateInfo updateInfo, string name);

        void CloseFile(string name);

        void UploadFileData(string name, byte[] data, int length);

        string StartWebUpdaterServer(bool isSecure);

        bool CanUpdate();
    }
}
