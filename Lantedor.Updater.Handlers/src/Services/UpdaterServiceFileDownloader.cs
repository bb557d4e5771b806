using Lantedor.Updater.Handlers.Net;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Environment;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Messaging.Service;
using Lantedor.Updater.Shared.Net;
using System;
using System.IO;
using System.Threading;

namespace Lantedor.Updater.Handlers.Services
{
    /// <summary>
    /// A file download manager.
    /// </summary>
    internal sealed class UpdaterServiceFileDownloader : IDisposable
    {
        private readonly PairingProxy m_pairingProxy;
        private readonly Timer m_requestTimeout;
        private string m_currentDownloadLog;
        private string m_currentFilePath;
        private bool m_disposed;
        private bool m_downloadInitiated;
        private FileStream m_fileStream;

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdaterServiceFileDownloader" /> class.
        /// </summary>
        /// <param name="fileRequested">The file requested.</param>
        /// <param name="pairingProxy">The pairing proxy.</param>
        public UpdaterServiceFileDownloader(FileRequest fileRequested, PairingProxy pairingProxy)
        {
            FileRequested = fileRequested;
            m_pairingProxy = pairingProxy;
            m_requestTimeout = new Timer(OnRequestTimeoutElapsed, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Occurs when the download is completed.
        /// </summary>
        public event EventHandler<DownloadCompletedEventArgs> Completed;

        static UpdaterServiceFileDownloader()
        {
            RequestTimeout = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// Gets or sets the request timeout between 2 chunks.
        /// </summary>
        /// <value>The request timeout.</value>
        public static TimeSpan RequestTimeout { get; set; }

        /// <summary>
        /// Gets or sets the cache folder path.
        /// </summary>
        /// <value>The cache folder.</value>
        public string CacheFolder { get; set; }

        /// <summary>
        /// Gets or sets the file requested.
        /// </summary>
        public FileRequest FileRequested { get; private set; }
        /// <summary>
        /// Performs application-defined tasks associated with freeing,
        /// releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (m_disposed)
                return;

            m_disposed = true;
            if (!disposing)
                return;

            // Remove handlers if needed
            if (m_downloadInitiated)
                m_pairingProxy.Transceiver.MessagesReceived -= OnTransceiverMessagesReceived;

            // Dispose timer
            m_requestTimeout.Change(Timeout.Infinite, Timeout.Infinite);
            m_requestTimeout.Dispose();

            // Close the open file if any
            CloseFile();
        }

        private void OnRequestTimeoutElapsed(object state)
        {
            if (m_disposed)
                return;

            // Timeout, didn't get a response for a while, fail
            m_currentDownloadLog += "[Failed: timeout]";
            Logger.Instance.WriteError(TraceSourceType.FileTransfer, m_currentDownloadLog);

            m_requestTimeout.Change(Timeout.Infinite, Timeout.Infinite);
            CompleteDownload(Failure.Timeout);
        }

        private void OnTransceiverMessagesReceived(object sender, MessagesReceivedEventArgs e)
        {
            if (m_disposed)
                return;

            foreach (MobileSharpMessage messageReceived in e.Messages)
            {
                if (messageReceived is FileResponse)
                    ProcessFileResponse(messageReceived as FileResponse);
            }
        }

        /// <summary>
        /// Initiates the download.
        /// </summary>
        public void InitiateDownload()
        {
            if (FileRequested == null)
                return;

            // Initialize the path
            InitializeCurrentFilePath();

            // File might already be downloaded
            if (IsDownloadedFileValid())
            {
                // We got a valid file destination: nothing needs to be done and exit with success
                Logger.Instance.WriteInfo(string.Format("File {0} for {1} is already downloaded.",
                                                        FileRequested.UpdateFile.RelativeFilePath, FileRequested.UpdateFile.ApplicationType));
                CompleteDownload();
                return;
            }

            // Check if we should resume downloading the file
            if (IsResumingDownload())
            {
                // Resume from the end of the partially downloaded file
                AdjustCurrentPosition();
            }
            else if (File.Exists(m_currentFilePath))
            {
                // Download isn't resumable, delete the file if we have one
                File.Delete(m_currentFilePath);
            }

            // Start downloading the file...
            m_currentDownloadLog = string.Format("{2} file {0} for {1}...", FileRequested.UpdateFile.RelativeFilePath,
                                                 FileRequested.UpdateFile.ApplicationType,
                                                 FileRequested.CurrentPosition != 0 ? "Resuming download of" : "Downloading");
            try
            {
                // Not paired anymore, abort
                if (!m_pairingProxy.IsConnected)
                {
                    CompleteDownload(Failure.ProxyNotPaired);
                    return;
                }

                // Whire messages only one time
                if (!m_downloadInitiated)
                {
                    m_pairingProxy.Transceiver.MessagesReceived += OnTransceiverMessagesReceived;
                    m_downloadInitiated = true;
                }

                // Reset the timer
                ReinitiateRequestTimer();

                // Send an initial request (will be qualified as an "update" download and
                // update count will be completed)                
                m_pairingProxy.Transceiver.Send(FileRequested);
            }
            catch (ObjectDisposedException)
            {
                // Nothing to do if we are disposed
            }
        }

        private void AdjustCurrentPosition()
        {
            if (!File.Exists(m_currentFilePath))
                return;

            var fileInfo = new FileInfo(m_currentFilePath);
            FileRequested.CurrentPosition = fileInfo.Length;
        }

        private void ClearRequestTimer()
        {
            m_requestTimeout.Change(TimeSpan.FromMilliseconds(-1), TimeSpan.FromMilliseconds(-1));
        }

        private void CloseFile()
        {
            if (m_fileStream == null)
                return;

            // Close the file
            m_fileStream.Flush();
            m_fileStream.Close();
            m_fileStream = null;
        }

        private void CompleteDownload(Failure failure = Failure.None)
        {
            var eventArgs = new DownloadCompletedEventArgs
            {
                Failure = failure,
                UpdateFile = FileRequested.UpdateFile
            };

            // Raise the event to notify that we are done!
            // Use a pool thread so that resources can be freed cleanly.
            ThreadPool.QueueUserWorkItem(_ => RaiseCompleted(eventArgs));
        }

        private void InitializeCurrentFilePath()
        {
            // Build full path to application cache
            var applicationFolder = StoreFolderNames.GetApplicationFolder(FileRequested.UpdateFile.ApplicationType);
            var applicationCachePath = Path.Combine(CacheFolder, applicationFolder);

            // Build the full path including sub folders
            var subFolags = Path.GetDirectoryName(FileRequested.UpdateFile.RelativeFilePath);
            subFolags = !string.IsNullOrEmpty(subFolags)
                            ? Path.Combine(applicationCachePath, subFolags)
                            : applicationCachePath;

            // Add the filename
            var filePath = Path.Combine(subFolags, FileRequested.UpdateFile.Name);
            if (!IsInsideFolder(filePath, applicationCachePath))
            {
                throw new InvalidOperationException(string.Format("File {0} lies outside the application cache folder.",
                                                                  FileRequested.UpdateFile.RelativeFilePath));
            }

            // Create the path if necessary
            if (!Directory.Exists(subFolags))
            {
                Directory.CreateDirectory(subFolags);
            }

            m_currentFilePath = filePath;
        }

        private static bool IsInsideFolder(string path, string folder)
        {
            var fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                             + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsDownloadedFileValid()
        {
            return FileRequested.UpdateFile.IsFileValid(new FileInfo(m_currentFilePath));
        }

        private bool IsResumingDownload()
        {
            // Get the backup file (containing the hash so that we can resume the download)
            var backupFile = m_currentFilePath + ".part";

            // If file exists
            if (File.Exists(backupFile))
            {
                // Load the hash
                var hash = File.ReadAllBytes(backupFile);

                // Compare in shared client
                if (FileRequested.UpdateFile.IsHashEqualTo(hash))
                {
                    return true;
                }
            }

            var backupFileDirectory = Path.GetDirectoryName(backupFile);
            if (!string.IsNullOrEmpty(backupFileDirectory) && !Directory.Exists(backupFileDirectory))
            {
                Directory.CreateDirectory(backupFileDirectory);
            }

            // Store it in another file
            File.WriteAllBytes(backupFile, FileRequested.UpdateFile.Hash);
            return false;
        }

        private void OpenOrCreateFile()
        {
            // Check destination
            if (File.Exists(m_currentFilePath))
            {
                // Open the file
                m_fileStream = File.OpenWrite(m_currentFilePath);
                // Seek to end
                m_fileStream.Seek(0, SeekOrigin.End);
            }
            else
            {
                // Create
                m_fileStream = File.Create(m_currentFilePath);
            }
        }

        private void ProcessFileResponse(FileResponse fileResponse)
        {
            // Not the right request
            if (FileRequested.Id != fileResponse.RequestId)
                return;

            // Clear the request timer
            ClearRequestTimer();

            try
            {
                // Save the bytes in the right place
                SaveBytes(fileResponse);

                // If we were the last bits
                if (fileResponse.Last)
                {
                    ValidateAndCompleteDownload();
                }
                else
                {
                    // Re-request another chunk
                    RequestNextChunk(fileResponse);
                }
            }
            catch (IOException ioException)
            {
                // Store the failure
                m_currentDownloadLog += "[Failed]";
                Logger.Instance.WriteError(TraceSourceType.FileTransfer, m_currentDownloadLog);
                Logger.Instance.WriteError(ioException);
                CompleteDownload(Failure.FileTransferFailure);
            }
        }

        private void RaiseCompleted(DownloadCompletedEventArgs e)
        {
            var evt = Completed;
            if (evt != null)
            {
                evt(this, e);
            }
        }

        private void ReinitiateRequestTimer()
        {
            m_requestTimeout.Change(RequestTimeout, TimeSpan.FromMilliseconds(-1));
        }

        private void RequestNextChunk(FileResponse fileResponse)
        {
            try
            {
                // Update my file requested
                FileRequested.CurrentPosition = fileResponse.NewPosition;

                // No longer paired, nothing to send
                if (!m_pairingProxy.IsConnected)
                {
                    CompleteDownload(Failure.ProxyNotPaired);
                    return;
                }

                // Reset the timer
                ReinitiateRequestTimer();

                // Send next request
                m_pairingProxy.Transceiver.Send(FileRequested);
            }
            catch (ObjectDisposedException)
            {
                // If we were disposed, we can't send anything, ignore
            }
            catch (Exception exception)
            {
                Logger.Instance.WriteError(exception);
            }
        }

        private void SaveBytes(FileResponse fileResponse)
        {
            // No file opened, open one
            if (m_fileStream == null)
            {
                OpenOrCreateFile();
            }

            // Not opened, error
            if (m_fileStream == null)
            {
                Logger.Instance.WriteError(string.Format("Unable to open or create file {0}", m_currentFilePath));
                return;
            }

            m_fileStream.Write(fileResponse.Data, 0, fileResponse.Length);
            m_fileStream.Flush();
        }

        private void ValidateAndCompleteDownload()
        {
            // Close file used
            CloseFile();

            // Check validity of the file received
            var fileInfo = new FileInfo(m_currentFilePath);
            if (IsDownloadedFileValid())
            {
                m_currentDownloadLog += string.Format("[OK] [{0} bytes]", fileInfo.Length);
                Logger.Instance.WriteInfo(TraceSourceType.FileTransfer, m_currentDownloadLog);
                CompleteDownload();
            }
            else
            {
                m_currentDownloadLog += string.Format("[Failed: file corrupted] [{0} bytes]", fileInfo.Length);
                Logger.Instance.WriteError(TraceSourceType.FileTransfer, m_currentDownloadLog);

                // Delete in case we can't do a restart
                try
                {
                    File.Delete(m_currentFilePath);
                }
                catch (Exception exception)
                {
                    Logger.Instance.WriteError(exception);
                }

                // Restart from the beginning
                FileRequested.CurrentPosition = 0;

                // Use a thread of the threadpool
                ThreadPool.QueueUserWorkItem(_ => InitiateDownload());
            }
        }
    }
}
