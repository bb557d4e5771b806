using System;
using System.Diagnostics.CodeAnalysis;

namespace Lantedor.Updater.Shared.Enumerations
{
    /// <summary>
    /// Describes the status of a process, a download, an installation, etc.
    /// </summary>    
    [Serializable]
    [SuppressMessage("Microsoft.Naming", "CA1717:OnlyFlagsEnumsShouldHavePluralNames", Justification = "All this values describe the status of a particular operation."), SuppressMessage("Microsoft.Usage", "CA2235:MarkAllNonSerializableFields", Justification = "This might be serialized but assume the serialization will fail properly")]
    public enum Status
    {
        /// <summary>
        /// An operation is not available.
        /// </summary>
        NotAvailable,

        /// <summary>
        /// An operation is up to date.
        /// </summary>
        UpToDate,

        /// <summary>
        /// A notification has been entitled.
        /// </summary>
        Entitled,

        /// <summary>
        /// The synchronization of a manifest is in progress.
        /// </summary>
        Synchronizing,

        /// <summary>
        /// The synchronization of a manifest is over.
        /// </summary>
        Synchronized,

        /// <summary>
        /// An update is being installed.
        /// </summary>
        Installing,

        /// <summary>
        /// An update has been installed.
        /// </summary>
        Installed,

        /// <summary>
        /// An update is being uninstalled.
        /// </summary>
        Uninstalling,

        /// <summary>
        /// An update has been uninstalled.
        /// </summary>
        Uninstalled,

        /// <summary>
        /// An error occured when synchronizing a manifest. This can happen for example due to bad credentials (authentication issues), or to an
        /// unavailable server.
        /// </summary>
        Error,

        // Statuses of downloads, synchronizations and updates reported by the handlers.
        AlreadyInstalled,
        CanBeUpdated,
        DownloadFailed,
        DownloadNotRequired,
        DownloadPending,
        DownloadSucceeded,
        Failed,
        PackageMetadataIsInvalid,
        ProcessingFailed,
        RolledBack,
        Skipped,
        SuccessAndCanBeUpdated,
        SynchronizationStarted,
        UpdateFailure,
        UpdatePendingAtNextConnection,
        Updated
    }
}
