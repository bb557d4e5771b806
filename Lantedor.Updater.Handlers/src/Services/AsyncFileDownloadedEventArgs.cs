/*
 * Carries the UpdateFileResponse of a finished asynchronous file download to handlers of the
 * AsyncFileDownloaded event; the message is set once in the constructor and cannot be changed
 * afterwards.
 */
using System;
using Lantedor.Updater.Shared.Messaging.Provider;

namespace Lantedor.Updater.Handlers.Services
{
  /// <summary>
  /// Argument for the AsyncFileDownloaded event of <see cref="IFileDownloader"/>
  /// </summary>
  public sealed class AsyncFileDownloadedEventArgs : EventArgs
  {
    /// <summary>
    /// Initializes a new instance of the class
    /// </summary>
    /// <param name="message"></param>
    public AsyncFileDownloadedEventArgs(UpdateFileResponse message)
    {
      Message = message;
    }

    /// <summary>
    /// Gets the message
    /// </summary>
    public UpdateFileResponse Message { get; private set; }
  }
}
