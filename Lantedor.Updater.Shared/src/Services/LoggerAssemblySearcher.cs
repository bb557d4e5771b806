/*
 * Recognises the logger component in two ways: by the files a package manifest contains, or by the
 * name of a service dependency.
 */
using System;
using System.Linq;
using Lantedor.Updater.Shared.Communication.DataContracts;

namespace Lantedor.Updater.Shared.Services
{
    /// <summary>
    /// Class responsible for detecting the services/files associated with the lantedor logger.
    /// </summary>
    public static class LoggerAssemblySearcher
    {
        public const string ServiceName = "LantedorLogger";

        private const string CommonAssembly = "Lantedor.LicensePlateManagement.Logger.Common.dll";
        private const string ServiceAssembly = "Lantedor.LicensePlateManagement.Logger.Service.exe";

        /// <summary>
        /// Checks if the manifest contains the files associated with the lantedor logger.
        /// </summary>
        public static bool ContainsLoggerFiles(Manifest manifest)
        {
            if (manifest == null)
            {
                return false;
            }
            // An empty file list is treated the same way as a missing manifest.
            if (manifest.Files.Count() == 0)
            {
                return false;
            }

            var loggerFiles = new[]
                                  {
                                      LoggerAssemblySearcher.ServiceAssembly,
                                      LoggerAssemblySearcher.CommonAssembly
                                  };

            // File names are compared with exact, case-sensitive equality. One matching file,
            // either the service or the common assembly, is enough to return true.
            return manifest.Files.Where(f => loggerFiles.Contains(f.Name)).Count() > 0;
        }

        /// <summary>
        /// Checks the dependency's name to determine if it is associated to the lantedor logger.
        /// </summary>
        public static bool IsLogger(string serviceDependency)
        {
            // The comparison ignores case under the current culture. A null dependency compares as
            // less than the name, so it returns false.
            return String.Compare(serviceDependency, LoggerAssemblySearcher.ServiceName, StringComparison.CurrentCultureIgnoreCase) == 0;
        }
    }
}
