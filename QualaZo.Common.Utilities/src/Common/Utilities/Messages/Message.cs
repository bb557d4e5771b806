/*
 * Immutable record of one posted message. The constructor stamps it with a new Guid, the local
 * time and the current process name, and stores the type with the category, short text and long
 * text trimmed, turning null into empty. Identity rests on the Guid alone, so two messages with
 * identical text are still distinct.
 */
using System;
using System.Diagnostics;

namespace QualaZo.Common.Utilities.Messages
{
  [Serializable]
  public sealed class Message
  {
    private Guid _messageId;
    private DateTime _timeStamp;
    private string _sourceProcess;

    private MessageType _messageType;
    private string _category;       // User friendly name of the window where this info to share
    private string _shortMessage;   // Message to be displayed to the user
    private string _longMessage;    // Development informations

    #region Properties

    public Guid MessageId
    {
      get { return _messageId; }
    }

    public DateTime TimeStamp
    {
      get { return _timeStamp; }
    }

    public string SourceProcess
    {
      get { return _sourceProcess; }
    }

    public MessageType MessageType
    {
      get { return _messageType; }
    }

    public string Category
    {
      get { return _category; }
    }

    public string ShortMessage
    {
      get { return _shortMessage; }
    }

    public string LongMessage
    {
      get { return _longMessage; }
    }

    public bool IsRemote
    {
            // Compares process names case-insensitively, so a message constructed in this process
            // is never remote.
            get { return GetCurrentProcessName().ToLower() != SourceProcess.ToLower(); }
    }

    #endregion

    #region Public Methods

    public Message(MessageType pMessageType, string pCategory, string pShortMessage, string pLongMessage)
    {
      _messageId = Guid.NewGuid();
      _timeStamp = DateTime.Now;
      _sourceProcess = GetCurrentProcessName();

      _messageType = pMessageType;
      _category = Normalize(pCategory);
      _shortMessage = Normalize(pShortMessage);
      _longMessage = Normalize(pLongMessage);
    }

    /// <summary>
    /// Hashing and equality both use only the Guid, so a message keeps one identity as a dictionary
    /// key and in duplicate checks.
    /// </summary>
    public override int GetHashCode()
    {
      return _messageId.GetHashCode();
    }

    public override bool Equals(object pObject)
    {
      var aMessage = pObject as Message;
      return (aMessage != null && _messageId.Equals(aMessage._messageId));
    }

    public override string ToString()
    {
      return ShortMessage;
    }

    #endregion

    #region Private methods

    private string GetCurrentProcessName()
    {
      var aCurrentProcess = Process.GetCurrentProcess();
      if(aCurrentProcess != null)
      {
        return Normalize(aCurrentProcess.ProcessName);
      }
      else
      {
        return string.Empty;
      }
    }

    /// <summary>
    /// Used by the constructor and by GetCurrentProcessName so that no stored text is null; for
    /// example " Disk full " becomes "Disk full" and null becomes "".
    /// </summary>
    private static string Normalize(string message)
    {
      return message != null ? message.Trim() : string.Empty;
    }

    #endregion
  }
}
