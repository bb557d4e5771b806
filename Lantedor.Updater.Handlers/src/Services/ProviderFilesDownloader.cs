/*
 * Downloads the outdated files of an inventory from a provider, one at a time and in chunks, into
 * a per-application, per-version cache folder. It resumes partial files when possible, then raises
 * Completed with a DownloadResult. InitiateDownload builds the file list and starts
 * DownloadNextFile, which checks the target path and any partial file, then sends a chunk request
 * and arms a one-shot timeout timer. Responses from the proxy, timer expiries and disconnects all
 * run under one lock, so they change the shared state one at a time. That state is the current
 * file, position, request id, open stream and retry count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lantedor.Updater.Handlers.Management.Manifests.Inventory;
using Lantedor.Updater.Handlers.Net;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Entities;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Environment;
using Lantedor.Updater.Shared.Messaging.Provider;
using Lantedor.Updater.Shared.Threading;

namespace Lantedor.Updater.Handlers.Services
{
    internal sealed class ProviderFilesDownloader : IDisposable
    {
        static ProviderFilesDownloader()
        {
            // These are defaults for every instance, because the properties are static; a change
            // to them affects all downloaders.
            RequestTimeout = TimeSpan.FromSeconds(30);
            RetryCountAllowed = 3;
        }

        public ProviderFilesDownloader(ProviderProxy providerProxy, InventoryResults inventoryResults)
        {
            m_providerProxy = providerProxy;
            InventoryResults = inventoryResults;
            // The outdated-file set is taken once, when the object is built; InitiateDownload
            // later picks from it only the files not yet downloaded.
            m_outdatedFiles = InventoryResults.GetMergedOutdatedFiles();
            m_providerProxy.FileResponseReceived += OnProviderProxyFileResponseReceived;
            m_providerProxy.Disconnected += OnProviderProxyDisconnected;
            // The timer is created disabled and is armed only by BeginDownloadSequence, for one
            // request at a time.
            m_requestTimer = new Timer(OnRequestTimerElapsed, null, Timeout.Infinite, Timeout.Infinite);
        }

        public static TimeSpan RequestTimeout { get; set; }
        public static int RetryCountAllowed { get; set; }
        public AsyncResult AsyncResult { get; set; }
        public InventoryResults InventoryResults { get; private set; }
        public DownloadResult Result { get; private set; }
        /// <summary>
        /// This must be set before InitiateDownload, because DownloadNextFile combines it with each
        /// file's folders to build the save path.
        /// </summary>
        public string CacheFolder { private get; set; }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        #region Events

        public event EventHandler<EventArgs> Completed;

        #endregion

        private readonly OutdatedFiles m_outdatedFiles;
        private readonly ProviderProxy m_providerProxy;
        private readonly Timer m_requestTimer;
        /// <summary>
        /// Byte offset sent with each chunk request. It is 0 for a new file, set to the existing
        /// file length when resuming, and advanced by SaveBytes after each chunk.
        /// </summary>
        private long m_currentPosition;
        /// <summary>
        /// Id of the request now outstanding. Responses with any other id are dropped, and Abort
        /// clears it so that late responses are ignored.
        /// </summary>
        private Guid m_currentRequestId;
        private string m_currentSavedFilePath;
        private bool m_disposed;
        private FileStream m_fileStream;
        /// <summary>
        /// Serializes InitiateDownload, the proxy event handlers, the timer callback and file
        /// closing during Dispose.
        /// </summary>
        private readonly object m_instanceSyncRoot = new object();
        /// <summary>
        /// Incremented by each timeout and by each completed file that fails validation; reset to 0
        /// when a file validates.
        /// </summary>
        private int m_retryCount;
        private IEnumerator<UpdateFile> m_updateFilesEnumerator;

        private bool CanRetry
        {
            get
            {
                // The check uses <=, so with RetryCountAllowed at 3, failures 1 to 3 are retried
                // and the 4th, at count 4, aborts. That makes three retries after the first
                // attempt.
                return m_retryCount <= RetryCountAllowed;
            }
        }

        private void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }

            // The flag is set before the lock is taken, so handlers that check it at entry stop
            // starting new work while disposal proceeds.
            m_disposed = true;

            if (!disposing)
            {
                return;
            }

            lock (m_instanceSyncRoot)
            {
                CloseFile();
            }

            m_providerProxy.Disconnected -= OnProviderProxyDisconnected;
            m_providerProxy.FileResponseReceived -= OnProviderProxyFileResponseReceived;
            // The timer is stopped before it is disposed. A callback already running may still hit
            // ObjectDisposedException, which the handlers catch.
            m_requestTimer.Change(Timeout.Infinite, Timeout.Infinite);
            m_requestTimer.Dispose();
        }

        private void OnProviderProxyDisconnected(object sender, EventArgs e)
        {
            if (m_disposed)
            {
                return;
            }

            lock (m_instanceSyncRoot)
            {
                try
                {
                    // The pending timeout is cancelled first, so the timer cannot also abort or
                    // retry after the disconnect aborts the download.
                    m_requestTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    Abort(Failure.ChannelFaulted);
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        private void OnProviderProxyFileResponseReceived(object sender, AsyncFileDownloadedEventArgs e)
        {
            if (m_disposed)
            {
                return;
            }

            lock (m_instanceSyncRoot)
            {
                // Runs under the same lock as the timer callback, so a response and a timeout for
                // the same request cannot interleave.
                ProcessFileResponse(e.Message);
            }
        }

        private void OnRequestTimerElapsed(object state)
        {
            if (m_disposed)
            {
                return;
            }

            lock (m_instanceSyncRoot)
            {
                try
                {
                    // The one-shot timer is disabled again so no second expiry overlaps the retry.
                    m_requestTimer.Change(Timeout.Infinite, Timeout.Infinite);

                    m_retryCount++;

                    // A retry needs a live connection, retries still left and a current file. It
                    // resends the request from m_currentPosition, so bytes already saved are not
                    // requested again.
                    if (m_providerProxy.IsConnected && CanRetry && m_updateFilesEnumerator.Current != null)
                    {
                        Logger.Instance.WriteWarning(TraceSourceType.FileStore,
                                                     string.Format("Timeout occurred when downloading file {0} for {1} {2}. Retrying (#{3}).",
                                                                   m_updateFilesEnumerator.Current.RelativeFilePath,
                                                                   m_updateFilesEnumerator.Current.ApplicationType,
                                                                   m_updateFilesEnumerator.Current.ApplicationVersion, m_retryCount));
                        BeginDownloadSequence();
                    }
                    else
                    {
                        if (m_updateFilesEnumerator.Current != null)
                        {
                            Logger.Instance.WriteError(TraceSourceType.FileStore,
                                                       string.Format("Timeout occurred when downloading file {0} for {1} {2}. Operation is aborted because the connection to the provider has been lost. Total retries: {3}.",
                                                                     m_updateFilesEnumerator.Current.RelativeFilePath,
                                                                     m_updateFilesEnumerator.Current.ApplicationType,
                                                                     m_updateFilesEnumerator.Current.ApplicationVersion, m_retryCount));
                        }
                        else
                        {
                            Logger.Instance.WriteWarning(TraceSourceType.FileStore,
                                                     "Timeout occurred. The operation is aborted.");
                        }
                        // The download ends with a Timeout failure when the connection is lost,
                        // retries are used up or there is no current file.
                        Abort(Failure.Timeout);
                    }
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        public void InitiateDownload()
        {
            lock (m_instanceSyncRoot)
            {
                m_retryCount = 0;
                // The files are copied into a list so the enumerator walks a fixed snapshot taken
                // now.
                var updateFiles = new List<UpdateFile>(m_outdatedFiles.GetNotDownloadedFiles());
                m_updateFilesEnumerator = updateFiles.GetEnumerator();
                DownloadNextFile();
            }
        }

        private void Abort(Failure failure)
        {
            // Any response still in flight for the old request id will no longer match and is
            // ignored by ProcessFileResponse.
            m_currentRequestId = Guid.Empty;
            CloseFile();
            CompleteDownload(false, failure);
        }

        /// <summary>
        /// Sets the resume offset to the size of the file already on disk; for example, a
        /// 12,288-byte partial file makes the next request start at byte 12,288.
        /// </summary>
        private void AdjustCurrentPosition()
        {
            if (!File.Exists(m_currentSavedFilePath))
            {
                m_currentPosition = 0;
                return;
            }

            FileInfo fileInfo = new FileInfo(m_currentSavedFilePath);
            m_currentPosition = fileInfo.Length;
        }

        private void BeginDownloadSequence()
        {
            try
            {
                if (m_updateFilesEnumerator.Current == null)
                {
                    return;
                }

                // The period is -1 ms, so the timer fires once, RequestTimeout after each request,
                // unless a matching response disarms it first.
                m_requestTimer.Change(RequestTimeout, TimeSpan.FromMilliseconds(-1));
                // The returned id becomes the only one ProcessFileResponse will accept.
                m_currentRequestId = m_providerProxy.DownloadFile(m_updateFilesEnumerator.Current, m_currentPosition);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void CloseFile()
        {
            if (m_fileStream == null)
            {
                return;
            }

            // The stream is flushed and closed, and the field set to null, so the next SaveBytes
            // opens the file again for the next file or attempt.
            m_fileStream.Flush();
            m_fileStream.Close();
            m_fileStream = null;
        }

        private void CompleteDownload(bool success, Failure failure)
        {
            // The Result is built before the event is raised, so Completed handlers can read it.
            Result = new DownloadResult {InventoryResults = InventoryResults, Succeeded = success, Failure = failure};
            RaiseDownloadCompleted();
        }

        private void DownloadNextFile()
        {
            // Each new file starts at offset 0 unless AdjustCurrentPosition later sets a resume
            // offset.
            m_currentPosition = 0;

            bool next;

            // Skips entries already marked ValidFile in the outdated-file set. When the enumerator
            // runs out, next is false and the download completes as a success.
            do
            {
                next = m_updateFilesEnumerator.MoveNext();
            } while (next && (m_outdatedFiles[m_updateFilesEnumerator.Current] == OutdatedFiles.DownloadState.ValidFile));

            if (next && m_updateFilesEnumerator.Current != null)
            {
                var applicationFolder = StoreFolderNames.GetApplicationFolder(m_updateFilesEnumerator.Current.ApplicationType);
                // The save path is CacheFolder, then the application folder, then the version,
                // then the file's relative path.
                var applicationFolderPath = Path.Combine(CacheFolder, applicationFolder);

                var versionFolder = m_updateFilesEnumerator.Current.ApplicationVersion;
                var versionFolderPath = Path.Combine(applicationFolderPath, versionFolder);

                m_currentSavedFilePath = Path.Combine(versionFolderPath,
                                                       m_updateFilesEnumerator.Current.RelativeFilePath);

                // A relative path that resolves outside CacheFolder, for example through "..",
                // stops the whole download with a save failure instead of writing the file.
                if (!IsInsideFolder(CacheFolder, m_currentSavedFilePath))
                {
                    Logger.Instance.WriteError(TraceSourceType.FileStore,
                                               string.Format("File {0} for {1} {2} resolves outside of the cache folder. Download is aborted.",
                                                             m_updateFilesEnumerator.Current.RelativeFilePath,
                                                             m_updateFilesEnumerator.Current.ApplicationType,
                                                             m_updateFilesEnumerator.Current.ApplicationVersion));
                    CompleteDownload(false, Failure.GUP9_DownCouldNotSaveFile);
                    return;
                }

                try
                {
                    // A file already on disk that validates is skipped by moving straight on to
                    // the next one; each such file in a row adds one nested call.
                    if (IsDownloadedFileValid(m_updateFilesEnumerator.Current))
                    {
                        DownloadNextFile();
                    }
                    else
                    {
                        // A partial file is continued only when the .part marker matches this
                        // file's hash. Otherwise any existing file is deleted so the download
                        // starts from byte 0.
                        if (IsResumingDownload(m_updateFilesEnumerator.Current))
                        {
                            AdjustCurrentPosition();
                        }
                        else
                        {
                            if (File.Exists(m_currentSavedFilePath))
                            {
                                File.Delete(m_currentSavedFilePath);
                            }
                        }

                        BeginDownloadSequence();
                    }
                }
                catch (IOException ioe)
                {
                    Logger.Instance.WriteError(ioe);
                    // An I/O failure while preparing the file ends the whole download, with no
                    // retry.
                    CompleteDownload(false, Failure.GUP9_DownCouldNotSaveFile);
                }
            }
            else
            {
                CompleteDownload(true, Failure.Undefined);
            }
        }

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // An empty or null base folder means the current directory.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? Directory.GetCurrentDirectory() : baseFolder);
            // A trailing separator is added so that, for example, a base of C:\cache does not
            // match C:\cache2\file as if it were inside.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) &&
                !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            string fullPath = Path.GetFullPath(path);
            // The comparison ignores case, as Windows paths do.
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsDownloadedFileValid(UpdateFile updateFile)
        {
            return updateFile.IsFileValid(new FileInfo(m_currentSavedFilePath));
        }

        private bool IsResumingDownload(UpdateFile updateFile)
        {
            // The ".part" file next to the target holds the expected hash of the file being
            // downloaded. It ties any partial data on disk to one file version.
            string updateSavedFilePath = m_currentSavedFilePath + ".part";

            if (File.Exists(updateSavedFilePath))
            {
                var updatedSavedFileHash = File.ReadAllBytes(updateSavedFilePath);

                // Equal hashes mean the bytes on disk were written for this same file, so the
                // download can continue from where it stopped.
                if (updateFile.IsHashEqualTo(updatedSavedFileHash))
                {
                    return true;
                }
            }

            string destinationFolder = Path.GetDirectoryName(m_currentSavedFilePath);

            if (!string.IsNullOrEmpty(destinationFolder) && !Directory.Exists(destinationFolder))
            {
                Directory.CreateDirectory(destinationFolder);
            }

            // On a mismatch or a missing marker, the folder is created and the marker is rewritten
            // with the new hash; the caller then deletes any stale partial file.
            File.WriteAllBytes(updateSavedFilePath, updateFile.Hash);

            return false;
        }

        private FileStream OpenFile()
        {
            FileStream fileStream;
            string destinationFolder = Path.GetDirectoryName(m_currentSavedFilePath);

            if (!string.IsNullOrEmpty(destinationFolder) && !Directory.Exists(destinationFolder))
            {
                Directory.CreateDirectory(destinationFolder);
            }

            // An existing file is opened for writing at its end, which matches the resume offset
            // set from its length.
            if (File.Exists(m_currentSavedFilePath))
            {
                fileStream = File.OpenWrite(m_currentSavedFilePath);
                fileStream.Seek(0, SeekOrigin.End);
            }
            else
            {
                fileStream = File.Create(m_currentSavedFilePath);
            }

            return fileStream;
        }

        private void ProcessFileResponse(UpdateFileResponse updateFileResponse)
        {
            try
            {
                var failure = Failure.Undefined;

                // This response belongs to a request that has been superseded by a retry after a
                // timeout, or cleared by Abort; it is discarded without touching the file.
                if (updateFileResponse.RequestId != m_currentRequestId)
                {
                    // A timeout has occured
                    return;
                }

                m_requestTimer.Change(Timeout.Infinite, Timeout.Infinite);

                // The chunk is written before the last-chunk check, so the final chunk is on disk
                // when the file is validated.
                SaveBytes(updateFileResponse);

                // Only the final chunk of a file that validates resets the retry count.
                // ValidateAndInitiateDownloadOfNextFile has already moved on to the next file in
                // that case.
                if (updateFileResponse.Last && ValidateAndInitiateDownloadOfNextFile(out failure))
                {
                    m_retryCount = 0;
                }
                else
                {
                    // This branch serves two cases. After an ordinary chunk it requests the next
                    // one from the new offset. After a final chunk that failed validation, the
                    // offset is back at 0, so it requests the whole file again. Both require
                    // CanRetry.
                    if (CanRetry)
                    {
                        // Request for the next chunck of bytes
                        BeginDownloadSequence();
                    }
                    else
                    {
                        // Abort download
                        Abort(failure);
                    }
                }
            }
            catch (IOException ioe)
            {
                Logger.Instance.WriteError(ioe);
                // Write failures end the download at once, without counting toward retries.
                Abort(Failure.GUP9_DownCouldNotSaveFile);
            }
        }

        private void RaiseDownloadCompleted()
        {
            // The delegate is copied first so a handler removed on another thread does not leave a
            // null invoke.
            var handler = Completed;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }

        private void SaveBytes(UpdateFileResponse updateFileResponse)
        {
            if (m_fileStream == null)
            {
                m_fileStream = OpenFile();
            }

            m_fileStream.Write(updateFileResponse.Data, 0, updateFileResponse.Data.Length);
            // Each chunk is flushed at once, so the file length on disk matches m_currentPosition
            // if the process stops and later resumes.
            m_fileStream.Flush();
            // The offset advances by the chunk size; for example, after three chunks of 4,096
            // bytes it is 12,288.
            m_currentPosition += updateFileResponse.Data.Length;
        }

        private bool ValidateAndInitiateDownloadOfNextFile(out Failure failure)
        {
            failure = Failure.Undefined;

            // The stream is closed first so that validation and any deletion see the complete file
            // and no open handle.
            CloseFile();

            if (m_updateFilesEnumerator.Current == null)
            {
                return false;
            }

            if (IsDownloadedFileValid(m_updateFilesEnumerator.Current))
            {
                Logger.Instance.WriteDebug(TraceSourceType.FileStore,
                            string.Format("File {0} for {1} {2} has successfully been downloaded [{3} bytes].",
                                          m_updateFilesEnumerator.Current.RelativeFilePath,
                                          m_updateFilesEnumerator.Current.ApplicationType,
                                          m_updateFilesEnumerator.Current.ApplicationVersion,
                                          m_updateFilesEnumerator.Current.Length));

                DownloadNextFile();
                // Returns true only when the file validated and the next file has been started.
                return true;
            }

            // A file that fails validation counts as one retry, so repeated bad downloads of the
            // same file eventually abort.
            m_retryCount++;

            var fileInfo = new FileInfo(m_currentSavedFilePath);
            if (fileInfo.Length != 0)
            {
                Logger.Instance.WriteError(TraceSourceType.FileStore,
                               string.Format("File {0} received for {1} {2} is corrupted. Download is reinitiated.",
                                             m_updateFilesEnumerator.Current.RelativeFilePath,
                                             m_updateFilesEnumerator.Current.ApplicationType,
                                             m_updateFilesEnumerator.Current.ApplicationVersion));
                failure = Failure.GUPX_DownFileReceivedCorrupted;
            }
            else
            {
                // The retry number shown has already been incremented by this failure.
                string additionalError = CanRetry ? string.Format("Download is reinitiated (Retry #{0})", m_retryCount) : "Download is aborted";
                Logger.Instance.WriteError(TraceSourceType.FileStore,
                               string.Format("File {0} received for {1} {2} is empty. {3}.",
                                             m_updateFilesEnumerator.Current.RelativeFilePath,
                                             m_updateFilesEnumerator.Current.ApplicationType,
                                             m_updateFilesEnumerator.Current.ApplicationVersion,
                                             additionalError));
                failure = Failure.GUPW_DownFileReceivedIsEmpty;
            }

            // The corrupted file should be deleted.
            try
            {
                // A failed delete is only logged, and the caller still decides whether to retry.
                File.Delete(m_currentSavedFilePath);
            }
            catch (Exception e)
            {
                Logger.Instance.WriteDebug(TraceSourceType.FileStore, e.Message);
            }

            // The next attempt for this file restarts from byte 0.
            m_currentPosition = 0;
            return false;
        }
    }
}
