using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;
using System;

namespace Lantedor.Updater.Handlers.Services
{
    /// <summary>
    /// Download completed event arguments.
    /// </summary>
    internal sealed class DownloadCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DownloadCompletedEventArgs" /> class.
        /// </summary>
        public DownloadCompletedEventArgs()
        {
            Failure = Failure.None;
        }

        /// <summary>
        /// Gets or sets the failure status.
        /// </summary>
        /// <value>
        /// The failure status.
        /// </value>
        public Failure Failure { get; set; }
        /// <summary>
        /// Gets a value indicating whether this instance is fatal error.
        /// </summary>
        /// <value><c>true</c> if this instance is fatal error; otherwise, <c>false</c>.</value>
        public bool IsFatalError
        {
            get { return Failure == Failure.FileTransferFailure; }
        }
        /// <summary>
        /// Gets a value indicating whether download succeed.
        /// </summary>
        /// <value><c>true</c> if succeeded; otherwise, <c>false</c>.</value>
        public bool Succeeded
        {
            get { return Failure == Failure.None; }
        }
        /// <summary>
        /// Gets or sets the update file instance.
        /// </summary>
        /// <value>The update file.</value>
        public UpdateFile UpdateFile { get; set; }
    }
}
