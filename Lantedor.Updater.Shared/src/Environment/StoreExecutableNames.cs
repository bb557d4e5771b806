/*
 * The main executable of each application's package, as found in its cache folder.
 */
namespace Lantedor.Updater.Shared.Environment
{
    using System.Collections.Generic;
    using Lantedor.Updater.Shared.Enumerations;

    public static class StoreExecutableNames
    {
        private static readonly IDictionary<ApplicationType, string> ExecutableNames = new Dictionary<ApplicationType, string>
        {
            { ApplicationType.UpdaterService, "Lantedor.UpdaterService.exe" },
            { ApplicationType.PlateReaderServer, Constants.PlateReaderExecutable },
            { ApplicationType.SharpFirmware, "FWUPDATE.EXE" }
        };

        public static string GetExecutableVersion(ApplicationType applicationType)
        {
            string executableName;
            return ExecutableNames.TryGetValue(applicationType, out executableName) ? executableName : string.Empty;
        }
    }
}
