/*
 * Answers a synchronization request by finding files the inventory cache reports as outdated and
 * not yet downloaded, checking that the data drive has room, and queueing each file with the
 * download manager. Execute returns once files are queued; the response is sent later from the
 * manager's Completed handler, which counts down the outdated-file list until it is empty or a
 * fatal error arrives. That list is shared between the request thread and completion callbacks and
 * guarded by a lock object.
 */
namespace Lantedor.Updater.Handlers.Management.Requests
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using Lantedor.Updater.Handlers.Helpers;
    using Lantedor.Updater.Handlers.Services;
    using Lantedor.Updater.Shared.Communication.DataContracts;
    using Lantedor.Updater.Shared.Configuration;
    using Lantedor.Updater.Shared.Diagnostics;
    using Lantedor.Updater.Shared.Enumerations;
    using Lantedor.Updater.Shared.Messaging;
    using Lantedor.Updater.Shared.Messaging.Service;
    using Lantedor.Updater.Shared.Net;

    internal sealed class SynchronizationRequestProcessor : RequestProcessor
    {
        #region Fields
        /// <summary>
        /// Lock for m_outdatedFiles, taken by the completion handler and by disconnection handling.
        /// </summary>
        private readonly object m_outdatedFilesSyncRoot = new object();
        // Must be accessed through thread-safe method
        private IList<UpdateFile> m_outdatedFiles;

        /// <summary>
        /// Id stored by Execute so asynchronous completion, space and disconnection responses can
        /// name the request.
        /// </summary>
        private Guid m_requestId;

        #endregion

        #region Constructors

        public SynchronizationRequestProcessor(RequestProcessorContext context)
            : base(context)
        {
            m_outdatedFiles = new List<UpdateFile>();
            // The handler receives every completion the manager raises, including files this
            // request did not queue; ProcessDownloadResult filters them. The subscription is
            // removed in Dispose.
            Context.UpdaterServiceDownloadManager.Completed += OnUpdaterServiceDownloadManagerCompleted;
        }
        #endregion

        #region Event Handlers

        private void OnUpdaterServiceDownloadManagerCompleted(
            object sender,
            DownloadCompletedEventArgs e)
        {
            // True means the result is ignored: either the file is not one this request is waiting
            // for, or it downloaded without fatal error and others remain.
            if (ProcessDownloadResult(e))
            {
                return;
            }

            e.LogCompletedDownload();

            var response = new SynchronizationResponse
            {
                RequestId = m_requestId,
                Succeeded = e.Succeeded,
                Failure = e.Failure
            };

            SendMessageAndCompleteRequest(response);
        }

        #endregion

        #region RequestProcessor Members

        public override void Execute(MobileSharpRequest request)
        {
            var synchronizationRequest = request as SynchronizationRequest;
            if (synchronizationRequest == null)
            {
                throw new ArgumentException("SynchronizationRequest was expected.");
            }

            m_requestId = request.Id;

            try
            {
                // The ping covers only the outdated-file search and space check; StopPing runs
                // before downloads are queued, so the asynchronous download phase is not pinged.
                StartPing();
                try
                {
                    if (!FindOutdatedFiles(synchronizationRequest.Manifest))
                    {
                        return;
                    }

                    if (!CheckForSpaceAvailability())
                    {
                        return;
                    }
                }
                finally
                {
                    StopPing();
                }

                StartDownloadAsync(request.Endpoint);
            }
            catch (InvalidOperationException exception)
            {
                // An InvalidOperationException from the search or queueing is reported as an
                // invalid manifest; exception types other than this and IOException are not caught
                // here.
                Logger.Instance.WriteError(exception);
                var response = new SynchronizationResponse
                {
                    RequestId = m_requestId,
                    Succeeded = false,
                    Failure = Failure.InvalidManifest
                };

                SendMessageAndCompleteRequest(response);
            }
            catch (IOException exception)
            {
                Logger.Instance.WriteError(exception);
                var response = new SynchronizationResponse
                {
                    RequestId = m_requestId,
                    Succeeded = false,
                    Failure = Failure.IOError
                };

                SendMessageAndCompleteRequest(response);
            }
        }

        public override void HandleApplicationDisconnection()
        {
            // Pending downloads are cleared and the list emptied under the lock, so any completion
            // that still arrives fails the Contains check and is ignored.
            Context.UpdaterServiceDownloadManager.Clear();

            lock (m_outdatedFilesSyncRoot)
            {
                m_outdatedFiles.Clear();
            }

            var response = new SynchronizationResponse()
            {
                RequestId = m_requestId,
                Succeeded = false,
                Failure = Failure.ApplicationDisconnected
            };

            SendMessageAndCompleteRequest(response);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Check that the files in the outdatedFiles array to be downloaded fit on the available disk space (twice the required size is required).
        /// </summary>
        /// <returns>True if enough space, False otherwise.</returns>
        static private bool IsEnoughSpaceOnDrive(string drive, long spaceRequired)
        {
            var driveInfo = new DriveInfo(drive);
            // Requires strictly more than twice the total: for 300 MB of outdated files, exactly
            // 600 MB free fails and 601 MB passes.
            return driveInfo.AvailableFreeSpace > (2 * spaceRequired);
        }

        private bool CheckForSpaceAvailability()
        {
            //Find the total size of the file that has to be donwnloaded

            long completeSize = 0;
            // Sums the lengths of all outdated files; an empty list would give zero, though
            // FindOutdatedFiles already returns early in that case.
            foreach (var outdatedFile in m_outdatedFiles)
            {
                completeSize += outdatedFile.Length;
            }

            // Only the root of the configured data path is checked, so the free space is that of
            // the whole drive holding it.
            var info = new DirectoryInfo(UpdaterServiceConfiguration.DataPath);
            if (!IsEnoughSpaceOnDrive(info.Root.Name, completeSize))
            {
                var response = new SynchronizationResponse
                {
                    RequestId = m_requestId,
                    Succeeded = false,
                    Failure = Failure.NotEnoughSpace
                };

                SendMessageAndCompleteRequest(response);
                return false;
            }
            return true;
        }

        private bool FindOutdatedFiles(Manifest manifest)
        {
            var outdatedFiles = Context.InventoryCache.GetOutdatedFiles(manifest);
            // The list is replaced rather than cleared, keeping only files the cache reports as
            // outdated and that are not already downloaded.
            m_outdatedFiles = new List<UpdateFile>(outdatedFiles.GetNotDownloadedFiles());

            if (m_outdatedFiles.Count == 0)
            {
                var response = new SynchronizationResponse
                {
                    RequestId = m_requestId,
                    Succeeded = true,
                    Failure = Failure.None
                };

                SendMessageAndCompleteRequest(response);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Check whether the current result concerns a file that we're currently downloading.
        /// </summary>
        private bool ProcessDownloadResult(DownloadCompletedEventArgs downloadResult)
        {
            lock (m_outdatedFilesSyncRoot)
            {
                if(!m_outdatedFiles.Contains(downloadResult.UpdateFile))
                {
                    return true;
                }

                // Remove from the list of desired downloads and check whether we're done.
                m_outdatedFiles.Remove(downloadResult.UpdateFile);
                // Example with three files queued: the first two non-fatal completions leave 2
                // then 1 entries and return true; the third leaves 0 and returns false, so the
                // handler sends the response. A fatal error returns false at once, even with
                // entries remaining.
                return !downloadResult.IsFatalError && (m_outdatedFiles.Count != 0);
            }
        }

        private void StartDownloadAsync(IEndpoint endpoint)
        {
            // Iterates a copy because the completion handler removes entries from m_outdatedFiles,
            // which could otherwise change the list while files are still being queued.
            var updateFiles = new List<UpdateFile>(m_outdatedFiles);
            foreach (var updateFile in updateFiles)
            {
                Logger.Instance.WriteInfo(String.Format("File {0} is outdated", updateFile.RelativeFilePath));
                FileRequest fileRequest = new FileRequest
                {
                    UpdateFile = updateFile,
                    Endpoint = endpoint
                };

                Context.UpdaterServiceDownloadManager.QueueFileRequest(fileRequest);
            }
        }

        #endregion

        #region IDisposable Members

        protected override void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                if (disposing)
                {
                    Context.UpdaterServiceDownloadManager.Completed -= OnUpdaterServiceDownloadManagerCompleted;
                }
            }

            base.Dispose(disposing);
        }

        #endregion
    }
}
