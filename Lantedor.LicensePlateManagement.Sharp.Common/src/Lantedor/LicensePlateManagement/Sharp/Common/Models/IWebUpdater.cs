/*
 * Web updater contract: reports and stores the product version and starts its server from a
 * security flag and portal URL. It receives files in chunks, each Upload carrying the total file
 * size plus the chunk bytes, offset and length.
 */
using Lantedor.LicensePlateManagement.Sharp.Common.Objects;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Models
{
	public interface IWebUpdater
	{
		void UploadProductVersion(string productVersion);

		string GetProductVersion();

		void InitializeApplicationUpload(Entities.UpdateInfo updateInfo);
		void CompleteApplicationUpload(Entities.UpdateInfo updateInfo);

		void InitializeUpload(Entities.UpdateInfo updateInfo, string relativeFilePath);

		void ValidateUpload(Entities.UpdateInfo updateInfo, string relativeFilePath, long fileSize);

		void Upload(Entities.UpdateInfo updateInfo, string relativeFilePath, long fileSize, byte[] chunk, long offset, int length);

		string StartWebUpdaterServer(bool isSecure, System.Uri portalUrl);

		string IsRunning();
	}
}
