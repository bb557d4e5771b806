/*
 * Finds where the LantedorUpdater service is installed, from the ImagePath of its service key in
 * the registry. InstallationPath stays empty when the service is not installed.
 */
using System;
using System.IO;
using Lantedor.Updater.Shared.Diagnostics;
using Microsoft.Win32;

namespace Lantedor.WebUpdater.Services
{
    internal sealed class UpdaterServiceLocator
    {
        private const string LantedorUpdaterServiceKey = @"SYSTEM\CurrentControlSet\Services\LantedorUpdater";

        public string InstallationPath { get; private set; }

        public void InitializeUpdaterHandling()
        {
            InstallationPath = string.Empty;
            try
            {
                using (var updaterServiceKey = Registry.LocalMachine.OpenSubKey(LantedorUpdaterServiceKey))
                {
                    if (updaterServiceKey == null)
                    {
                        Logger.Instance.WriteWarning(TraceSourceType.WebUpdater, string.Format("The LantedorUpdater service is not installed on the machine. Key {0} has not been found in the registry.", LantedorUpdaterServiceKey));
                        return;
                    }

                    InstallationPath = Path.GetDirectoryName(((string)updaterServiceKey.GetValue("ImagePath")).Replace("\"", string.Empty));
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.WriteError(TraceSourceType.WebUpdater, "Unable to find the LantedorUpdater Service path: " + exception.Message);
            }
        }
    }
}
