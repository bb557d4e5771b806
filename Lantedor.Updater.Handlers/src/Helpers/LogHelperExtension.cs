/*
 * Writes log entries for download, inventory, synchronization and update-readiness outcomes
 * through the shared logger instance. Each is an extension method on the result it describes.
 * Failures go to the error level and successes to info, except update readiness, which is written
 * at debug level.
 */
using System.Text;
using Lantedor.Updater.Handlers.Management.Manifests.Inventory;
using Lantedor.Updater.Handlers.Services;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;

namespace Lantedor.Updater.Handlers.Helpers
{
    static internal class LogHelperExtension
    {
        public static void LogCompletedDownload(this DownloadCompletedEventArgs downloadResult)
        {
            if (downloadResult.Succeeded)
            {
                Logger.Instance.WriteInfo(TraceSourceType.Handlers, "Synchronization has been completed.");
            }
            else
            {
                Logger.Instance.WriteError(TraceSourceType.Handlers, string.Format("Synchronization has failed: {0}.", downloadResult.Failure));
            }
        }

        public static void LogInventoryResults(this InventoryResult inventoryResult)
        {
            // A failed inventory logs one line with the host type and name and returns early, so
            // no per-file listing is built.
            if (!inventoryResult.Succeeded)
            {
                Logger.Instance.WriteError(TraceSourceType.Handlers, string.Format("[{0} {1}] Inventory has failed.", inventoryResult.Host.Type, inventoryResult.Host.Name));
                return;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0} {1}] Inventory has succeeded:", inventoryResult.Host.Type, inventoryResult.Host.Name));

            // Each file line shows the file name and the value Files returns when indexed by that
            // same file.
            foreach (var file in inventoryResult.Files)
                sb.AppendLine(string.Format(" File {0} is {1}", file.Name, inventoryResult.Files[file]));

            Logger.Instance.WriteInfo(TraceSourceType.Handlers, sb.ToString());
        }

        public static void LogInventoryResults(this InventoryResults inventoryResults)
        {
            // Delegates to the single-result overload, so every inventory result produces its own
            // separate log entry.
            foreach (InventoryResult inventoryResult in inventoryResults)
            {
                LogInventoryResults(inventoryResult);
            }
        }

        public static void LogSynchronizationResults(this DownloadResult downloadResult)
        {
            foreach (InventoryResult inventoryResult in downloadResult.InventoryResults)
            {
                // Both branches log the Files' NotDownloadedCount. Success or failure is decided
                // once for the whole download, not per inventory, while the failure text uses each
                // inventory's own Failure.
                int count = inventoryResult.Files.NotDownloadedCount;
                ManifestMetadata metadata = inventoryResult.Manifest.Metadata;

                if (downloadResult.Succeeded)
                {
                    Logger.Instance.WriteInfo(string.Format("{0} files from {1} {2} have been downloaded on {3} {4}.", count, metadata.UpdateType, metadata.PackageName, inventoryResult.Host.Type, inventoryResult.Host.Name));
                }
                else
                {
                    Logger.Instance.WriteError(
                        TraceSourceType.Handlers,
                        string.Format("Unable to synchronize {0} files from {1} {2} on {3} {4}: {5}.",
                            count, metadata.UpdateType, metadata.PackageName, inventoryResult.Host.Type,
                            inventoryResult.Host.Name, inventoryResult.Failure));
                }
            }
        }

        public static void LogUpdateReadyForTargets(this Update update)
        {
            var sb = new StringBuilder();
            foreach (TargetContext unsuccessfulTarget in update.UnsuccessfulTargets)
            {
                // packageDisplayName starts as the application's version and gains the latest
                // installed package name in brackets when one is recorded; for example, version
                // 2.1 with package P gives "2.1 [P]".
                var app = unsuccessfulTarget.Host.GetApplication(update.ApplicationType);
                var packageDisplayName = app.Version;

                if (!app.LatestPackageInstalled.IsEmpty)
                    packageDisplayName += " [" + app.LatestPackageInstalled.PackageName + "]";
                
                // AppendLine before each entry puts every target on its own line below the header.
                sb.AppendLine();
                sb.Append(string.Format(" {0} {1} {2} will receive {3} {4}", unsuccessfulTarget.Host.Type, unsuccessfulTarget.Host.Name,
                    packageDisplayName, unsuccessfulTarget.Manifest.Metadata.UpdateType, unsuccessfulTarget.Manifest.Metadata.PackageName));
            }
            // Placeholder {3} is the newline, so the message opens on a fresh line, followed by
            // the header and then the target list from the builder.
            Logger.Instance.WriteDebug(string.Format("{3}>>> {0} for {1} is ready to be installed <<< {2}", update.Scope.UpdateType, update.Scope.ApplicationType, sb, System.Environment.NewLine));
        }
    }
}
