/*
 * Packs one progress message into an EventArgs for a progress event's listeners.
 */
using System;

namespace Lantedor.LicensePlateManagement.PlateReader.Certificate {
  /// <summary>
  /// An EventArgs used to pass progress information.
  /// </summary>
  public class ProgressEventArgs : EventArgs {
    /// <summary>
    /// Current progress message.
    /// </summary>
    public string Message {
      // Only the constructor assigns this, so the message cannot change after construction.
      get; private set;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="message">String progress message which should be displayed to the user.</param>
    public ProgressEventArgs(string message) {
      // Stored as given, with no check for null or empty text.
      Message = message;
    }
  }
}
