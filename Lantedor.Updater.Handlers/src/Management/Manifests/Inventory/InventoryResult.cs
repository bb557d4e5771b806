/*
 * Holds the outcome of checking one host's files against a manifest: the outdated files found, a
 * success flag with its failure, and the manifest itself. A new result starts as succeeded with
 * Failure.None and an empty file set, and two derived flags tell whether the outdated files still
 * need downloading.
 */
using System;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Entities;

namespace Lantedor.Updater.Handlers.Management.Manifests.Inventory
{
    public sealed class InventoryResult
    {
        /// <summary>
        /// True only when some files are outdated and every one has already been downloaded; with
        /// zero outdated files it is false.
        /// </summary>
        public bool AreOutdatedFilesSynchronized
        {
            get { return Files.NotDownloadedCount == 0 && Files.OutdatedCount > 0; }
        }

        public Failure Failure { get; set; }

        public OutdatedFiles Files { get; private set; }

        public Host Host { get; private set; }

        public Manifest Manifest { get; set; }

        /// <summary>
        /// True when some files are outdated and at least one is not yet downloaded.
        /// </summary>
        public bool NeedsSynchronization
        {
            get { return Files.NotDownloadedCount > 0 && Files.OutdatedCount > 0; }
        }

        public bool Succeeded { get; set; }

        public InventoryResult(Host host)
        {
            Host = host;
            Files = new OutdatedFiles();
            Succeeded = true;
            Failure = Failure.None;
        }

        /// <summary>
        /// Two results are equal when their hosts are equal, whatever their files or success state.
        /// </summary>
        public override bool Equals(object obj)
        {
            InventoryResult other = obj as InventoryResult;
            return other != null && Host.Equals(other.Host);
        }

        public override int GetHashCode()
        {
            return Host.GetHashCode();
        }
    }
}
