/*
 * Implements ILog by routing the log calls, except LogDebug, into a private process-wide
 * MessageManager singleton. Each post builds a Message and drops it if its Guid is already in a
 * bounded history. Otherwise the message is written to a log file and queued for a background
 * thread that reacts only to fatal errors, and then a change event is raised for registered
 * listeners. The file switches to a second name once the written size passes a limit. Host code
 * supplies the UI through the static MessageBoxOk, MessageBoxYesNo and ApplicationExit hooks and
 * calls Shutdown to stop the background thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using QualaZo.Common.Utilities.Assemblies;
using QualaZo.Common.Utilities.Collections;
using QualaZo.Common.Utilities.Events;
using QualaZo.Common.Utilities.Files;

namespace QualaZo.Common.Utilities.Messages
{
    /// <summary>
    /// This class represents an implementation of the ILog interface.  It's based off of the Message Manager, an existing log framework.
    /// The basic idea is to redirect calls to LogError( , , ) from the ILog interface to the Message Manager's PostError( , , ) function.
    /// The same for LogWarning( , , ).
    /// </summary>
    public class MessageManagerLog : ILog
    {
        /// <summary>
        /// This is the message box level for information type messages.
        /// </summary>
        public const int MessageBoxLevelInfo = 0;
        /// <summary>
        /// This is the message box level for warning type messages.
        /// </summary>
        public const int MessageBoxLevelWarning = 1;
        /// <summary>
        /// This is the message box level for error type messages.
        /// </summary>
        public const int MessageBoxLevelError = 2;

        /// <summary>
        /// Replaceable UI hook that takes a message, a caption and one of the MessageBoxLevel
        /// constants and returns the user's answer. The default answers true without showing
        /// anything.
        /// </summary>
        public static Func<string, string, int, bool?> MessageBoxYesNo = delegate(string message, string caption, int level)
        {
            //Default behavior is we'll continue the application
            return true;
        };

        /// <summary>
        /// Called for popups on the posting thread and for fatal errors on the background thread.
        /// The default shows nothing, so a host that wants a dialog assigns one here.
        /// </summary>
        public static Action<string, string, int> MessageBoxOk = delegate(string message, string caption, int level)
        {
            //Default behavior is no-op
        };

        /// <summary>
        /// Runs just before Environment.Exit(0) after a fatal error, so the host can clean up; the
        /// default does nothing.
        /// </summary>
        public static Action ApplicationExit = delegate()
        {
            //Default behavior is no-op
        };

        /// <summary>
        /// Takes effect at once: if the manager already exists, the setter reopens its log file
        /// under the new name.
        /// </summary>
        public static void SetLogFileName(string path)
        {
            MessageManager.LogFileName = path;
        }

        /// <summary>
        /// Has no effect here, so debug output never reaches the file.
        /// </summary>
        public void LogDebug(string source, string message, Exception exception)
        {
        }

        public void LogError(string source, string message, Exception exception)
        {
            MessageManager.This.PostError(source, message, exception);
        }

        public void LogInformation(string source, string message)
        {
            MessageManager.This.PostInfo(source, message);
        }

        /// <summary>
        /// Performance entries are posted as ordinary Info messages, so the file does not tell them
        /// apart.
        /// </summary>
        public void LogPerformance(string source, string message)
        {
            MessageManager.This.PostInfo(source, message);
        }

        public void LogWarning(string source, string message, Exception exception)
        {
            MessageManager.This.PostWarning(source, message, exception);
        }

        /// <summary>
        /// Only inactive sources are stored, and a name never registered as inactive counts as
        /// active. Registering a name as active later does not remove it:
        /// RegisterSourceIfNecessary("Db", false) followed by ("Db", true) leaves
        /// IsSourceActive("Db") false.
        /// </summary>
        private readonly List<string> m_inactiveSources = new List<string>();
        public void RegisterSourceIfNecessary(string sourceName, bool isActive)
        {
          if (!isActive)
          {
            if (!m_inactiveSources.Contains(sourceName))
              m_inactiveSources.Add(sourceName);
          }
        }

        public bool IsSourceActive(string source)
        {
          return !m_inactiveSources.Contains(source);
        }

        /// <summary>
        /// Stops the background thread and clears the singleton. The next log call creates a fresh
        /// manager, which reopens the file and starts a new thread.
        /// </summary>
        public static void Shutdown()
        {
            MessageManager.Shutdown();
        }

        /// <summary>
        /// Process-wide singleton created on first use of This. Its constructor opens the log file
        /// and starts the background thread, so the first log call has those side effects. It is
        /// both the provider that listeners subscribe to and a listener that writes other
        /// providers' messages into its own file.
        /// </summary>
        private sealed class MessageManager : IMessageProvider, IMessageListener
        {
            #region Singleton

            static private MessageManager _this;

            /// <summary>
            /// This static property is used to return the only instance of this singleton.  This property is public.
            /// </summary>
            static public MessageManager This
            {
                get
                {
                    // Double-checked creation under a lock on the type, so concurrent first calls
                    // construct only one manager and start only one thread.
                    if(_this == null)
                    {
                        lock(typeof(MessageManager))
                        {
                            if(_this == null)
                            {
                                _this = new MessageManager();
                            }
                        }
                    }
                    return _this;
                }
            }

            #endregion

            #region Members

            private readonly object _lock = new object();

            /// <summary>
            /// Holds the short texts already reported by PostWarningOnceOverShortMesssage; it is
            /// constructed with a capacity of 50.
            /// </summary>
            private readonly GenericCircularQueue<string> _usedShortMessages = new GenericCircularQueue<string>(50);

            #endregion

            #region Private Constructor

            private MessageManager()
            {
                InitializeLogFile();
                InitializeProcessMessageThread();
            }

            #endregion

            #region Log File

            private LogFile _logFile;
            private int _currentLogFileIndex;
            /// <summary>
            /// _currentLogFileIndex cycles 0, 1, 0, and so on: index 0 writes to LogFileName and
            /// index 1 to its ".1.log" variant.
            /// </summary>
            private const int _maxNbFiles = 2;              // one newer, one older
            /// <summary>
            /// Compared with the file's length at startup and later with _currentFileSize, which
            /// sums the values LogFile.WriteLine returns.
            /// </summary>
            private const int _maxNbCharsPerFile = 20000000; // 20 Mb per file (visible with notepad; no limit per file with >notepad)

            private int _currentFileSize;
            private static string _logFileName;
            private static string DefaultLogFileName
            {
                get
                {
                    // GetEntryAssembly can return null, for example when the code is hosted from
                    // unmanaged code; the fallback name is then relative to the current directory.
                    Assembly entryAssembly = Assembly.GetEntryAssembly();
                    if(entryAssembly != null)
                    {
                        return AssemblyUtil.AssemblyCodeBase(entryAssembly) + ".log";
                    }
                    else
                    {
                        return "default.log";
                    }
                }
            }

            public static string LogFileName
            {
                get
                {
                    return string.IsNullOrEmpty(_logFileName) ? DefaultLogFileName : _logFileName;
                }
                set
                {
                    // Setting the same value does nothing. Null or empty clears the override, so
                    // the default name applies again.
                    if(_logFileName == value)
                    {
                        return;
                    }

                    if(string.IsNullOrEmpty(value))
                    {
                        _logFileName = null;
                        return;
                    }

                    // If the directory cannot be created, the override is cleared and the default
                    // name is used rather than failing the call.
                    string directory = Path.GetDirectoryName(value);
                    if(directory != null && !Directory.Exists(directory))
                    {
                        try
                        {
                            Directory.CreateDirectory(directory);
                        }
                        catch(Exception)
                        {
                            _logFileName = null;
                            value = null;
                        }
                    }

                    // A name without an extension gets ".log", so "logs/app" becomes
                    // "logs/app.log", while "logs/app.txt" is kept as is.
                    if(value != null && Path.HasExtension(value))
                    {
                        _logFileName = value;
                    }
                    else if(value != null)
                    {
                        _logFileName = value + ".log";
                    }

                    // Reopens the file on the live instance under its lock, so no write lands in
                    // the middle of the switch.
                    if(_this != null)
                    {
                        lock(_this._lock)
                        {
                            _this.InitializeLogFile();
                        }
                    }
                }
            }

            /// <summary>
            /// Called from the constructor and whenever LogFileName changes. A file already over
            /// the size limit is first renamed to the ".old.log" name, replacing any earlier one;
            /// for example "app.exe.log" becomes "app.exe.old.log". _currentFileSize starts at the
            /// file's length after the divider is written, so what is already in the file counts
            /// toward the limit.
            /// </summary>
            private void InitializeLogFile()
            {
                var logFileName = LogFileName;
                var oldLogFileName = Path.ChangeExtension(logFileName, ".old.log");

                try
                {
                    if(File.Exists(logFileName) && new FileInfo(logFileName).Length > _maxNbCharsPerFile)
                    {
                        if(File.Exists(oldLogFileName))
                        {
                            File.Delete(oldLogFileName);
                        }

                        File.Move(logFileName, oldLogFileName);
                    }

                    _logFile = new LogFile(logFileName, true);
                    _logFile.WriteDivider();


                    _logFile.PrintTime = false;

                    _currentFileSize = (int)new FileInfo(logFileName).Length;
                }
                catch
                {
                    // An I/O failure leaves _logFile null. LogMessage then skips file output,
                    // while history, events and fatal-error handling keep working.
                    _logFile = null;
                }
            }

            #endregion

            #region Public API

            public void PostFatalError(string pCategory, string pShortMessage, Exception pException)
            {
                // The full exception string, including its stack trace, becomes the long message;
                // without an exception the long message is empty.
                PostMessage(new Message(MessageType.FatalError, pCategory, pShortMessage, (pException == null ? string.Empty : pException.ToString())));
            }

            public void PostFatalError(string pCategory, string pShortMessage)
            {
                PostFatalError(pCategory, pShortMessage, null);
            }


            public void PostError(string pCategory, string pShortMessage, Exception pException)
            {
                PostMessage(new Message(MessageType.Error, pCategory, pShortMessage, (pException == null ? string.Empty : pException.ToString())));
            }

            public void PostError(string pCategory, string pShortMessage)
            {
                PostError(pCategory, pShortMessage, (Exception)null);
            }


            public void PostWarning(string pCategory, string pShortMessage, Exception pException)
            {
                // Unlike PostError, only the exception's message and its direct inner exception's
                // message are kept, with no stack trace. Messages "A" and inner "B" give "A
                // {Inner Exception=} B".
                var aLongMessage = string.Empty;
                if (pException != null)
                {
                    aLongMessage += pException.Message;
                    if (pException.InnerException != null)
                    {
                        aLongMessage += "    {Inner Exception=} " + pException.InnerException.Message;
                    }
                }

                PostWarning(pCategory, pShortMessage, aLongMessage);
            }

            public void PostWarning(string pShortMessage, Exception pException)
            {
                PostWarning("Undefined", pShortMessage, pException);
            }

            public void PostWarning(string pCategory, string pShortMessage, string pLongMessage)
            {
                PostMessage(new Message(MessageType.Warning, pCategory, pShortMessage, pLongMessage));
            }

            public void PostWarning(string pCategory, string pShortMessage)
            {
                PostWarning(pCategory, pShortMessage, string.Empty);
            }

            public void PostWarningOnceOverShortMesssage(string pCategory, string pShortMessage)
            {
                PostWarningOnceOverShortMesssage(pCategory, pShortMessage, string.Empty);
            }

            public void PostWarningOnceOverShortMesssage(string pShortMessage, Exception pException)
            {
                PostWarningOnceOverShortMesssage("Undefined", pShortMessage, pException);
            }

            public void PostWarningOnceOverShortMesssage(string pCategory, string pShortMessage, Exception pException)
            {
                var aLongMessage = string.Empty;
                if (pException != null)
                {
                    // Unlike PostWarning, this variant keeps the full exception string, then
                    // appends the inner exception's message.
                    aLongMessage += pException.ToString();
                    if (pException.InnerException != null)
                    {
                        aLongMessage += "    {Inner Exception=} " + pException.InnerException.Message;
                    }
                }
                PostWarningOnceOverShortMesssage(pCategory, pShortMessage, aLongMessage);
            }

            public void PostWarningOnceOverShortMesssage(string pCategory, string pShortMessage, string pLongMessage)
            {
                // The short text alone is the key, so a later call with the same text but a
                // different category or long message is dropped too.
                var shortmessagekey = pShortMessage;

                if(_usedShortMessages.Contains(shortmessagekey))
                {
                    return;
                }

                _usedShortMessages.AddLast(shortmessagekey);

                // The suffix only appears in the posted text; the stored key is the text without
                // it.
                PostWarning(pCategory, pShortMessage + " (*** Reported only once ***)", pLongMessage);

            }

            public void PostInfo(string pCategory, string pShortMessage, string pLongMessage)
            {
                PostMessage(new Message(MessageType.Info, pCategory, pShortMessage, pLongMessage));
            }

            public void PostInfo(string pCategory, string pShortMessage)
            {
                PostMessage(new Message(MessageType.Info, pCategory, pShortMessage, string.Empty));
            }

            public void PostPopup(string pCategory, string pShortMessage)
            {
                PostPopup(pCategory, pShortMessage, string.Empty);
            }

            public void PostPopup(string pCategory, string pShortMessage, string pLongMessage)
            {
                // The dialog is shown synchronously on the posting thread before the message is
                // logged. The caption is the enum name "Warning" followed by the category.
                MessageBoxOk(pShortMessage + "\r\n\r\n" + pLongMessage, MessageType.Warning + " " + pCategory, MessageBoxLevelWarning);
                PostMessage(new Message(MessageType.Popup, pCategory, pShortMessage, pLongMessage));
            }

            public void PostPopup(string pCategory, string pShortMessage, Exception pException)
            {
                PostPopup(pCategory, pShortMessage, (pException == null ? string.Empty : pException.ToString()));
            }

            /// <summary>
            /// Conditional("DEBUG") removes calls to these methods from code compiled without the
            /// DEBUG symbol. Even when they are posted, DebugInfo messages are kept out of the file
            /// by LogMessage.
            /// </summary>
            [Conditional("DEBUG")]
            public void PostDebugInfo(string pCategory, string pShortMessage, Exception pException)
            {
            }

            [Conditional("DEBUG")]
            public void PostDebugInfo(string pCategory, string pShortMessage, string pLongMessage)
            {
                PostMessage(new Message(MessageType.DebugInfo, pCategory, pShortMessage, pLongMessage));
            }

            [Conditional("DEBUG")]
            public void PostDebugInfo(string pCategory, string pShortMessage)
            {
            }

            #endregion

            #region Private methods

            /// <summary>
            /// A message whose Guid is still in history is dropped first. The duplicate check, file
            /// write and event queueing happen together under _lock. The Message setter then raises
            /// the change event outside the lock, on the caller's thread, and only after that is
            /// the file size checked for a switch.
            /// </summary>
            private void PostMessage(Message pMessage)
            {
                lock(_lock)
                {
                    if(pMessage == null) { return; }
                    if(!AddMessageToHistoryQueue(pMessage)) { return; }

                    LogMessage(pMessage);
                    // Remote messages are written to the file but not queued, so the background
                    // thread never reacts to their fatal errors.
                    if(!pMessage.IsRemote)
                    {
                        AddMessageToEventQueue(pMessage);
                    }
                }

                Message = pMessage;

                SwitchFileIfNecessary();

            }

            /// <summary>
            /// Runs after each post. Once the size reaches the limit, the index flips between 0 and
            /// 1, so logging alternates between LogFileName and a name like "app.exe.1.log". The
            /// "Log file full" note is written to the old file before the new one is opened, and
            /// the size counter restarts at zero.
            /// </summary>
            private void SwitchFileIfNecessary()
            {
                lock(_lock)
                {
                    if(_currentFileSize < _maxNbCharsPerFile) 
                    {
                        return;
                    }

                    _currentLogFileIndex = (_currentLogFileIndex + 1) % _maxNbFiles;

                    var aFileName = LogFileName;
                    if(_currentLogFileIndex != 0)
                    {
                        aFileName = Path.ChangeExtension(aFileName, "." + _currentLogFileIndex + ".log");
                    }

                    var aMessage = new Message(MessageType.Info, "Log file full", string.Format("Continue logging in file {0}", aFileName), "");
                    LogMessage(aMessage);

                    _currentFileSize = 0;
                    _logFile = new LogFile(aFileName);
                    _logFile.WriteDivider();
                    _logFile.PrintTime = false;
                }
            }

            /// <summary>
            /// Each entry has a header "Type from Process - timestamp", then the indented category,
            /// short text and long text, each written only if it is non-empty, then a blank line.
            /// Every write adds its return value to _currentFileSize.
            /// </summary>
            private void LogMessage(Message pMessage)
            {
                if(pMessage == null || _logFile == null) { return; }
                if(pMessage.MessageType == MessageType.DebugInfo) { return; }

                // The lock is re-entrant, so taking it again when called from PostMessage or
                // SwitchFileIfNecessary is harmless, and calls from HandleMessageChanged are still
                // serialized.
                lock(_lock)
                {
                    // - Message Type
                    // - Source Process
                    // - Time
                    _currentFileSize += _logFile.WriteLine(Enum.GetName(typeof(MessageType), pMessage.MessageType) + " from " + pMessage.SourceProcess + " - " +
                                                          pMessage.TimeStamp.ToString("yyyy/MMM/dd HH:mm:ss:ffff"));

                    _logFile.Indent();

                    if(!string.IsNullOrEmpty(pMessage.Category))
                    {
                        _currentFileSize += _logFile.WriteLine("Category: " + pMessage.Category);
                    }

                    if(!string.IsNullOrEmpty(pMessage.ShortMessage))
                    {
                        _currentFileSize += _logFile.WriteLine(pMessage.ShortMessage);
                    }

                    if(!string.IsNullOrEmpty(pMessage.LongMessage))
                    {
                        _currentFileSize += _logFile.WriteLine(pMessage.LongMessage);
                    }

                    _logFile.Unindent();

                    _currentFileSize += _logFile.WriteLine();
                }
            }

            public void ViewLogFile()
            {
                try
                {
                    string aFileName = (_logFile == null ? string.Empty : _logFile.FileName);

                    if(!string.IsNullOrEmpty(aFileName) && File.Exists(aFileName))
                    {
                        // Opens whichever file is current, which after a switch may be the
                        // ".1.log" one. Failures are posted as a warning rather than thrown.
                        System.Diagnostics.Process.Start("notepad.exe", aFileName);
                    }
                }
                catch(Exception exception)
                {
                    PostWarning("Initialization", "Cannot open log file", exception);
                }
            }

            #endregion

            #region Message queue

            private const int _maxHistoryCount = 1000;
            private readonly Queue<Message> _historyMessageQueue = new Queue<Message>();
            /// <summary>
            /// Guid index over the history queue. Entries are removed together with their messages,
            /// so a Guid can be accepted again once it has fallen out of the queue.
            /// </summary>
            private readonly SafeDictionary<Guid, Message> _historyMessageDictionary = new SafeDictionary<Guid, Message>();

            private readonly Queue<Message> _eventMessageQueue = new Queue<Message>();
            private readonly AutoResetEvent _messageEvent = new AutoResetEvent(false);

            /// <summary>
            /// Stores the message in the history queue.  Returns true if such operation succeeds false otherwise.  False will be returned
            /// if the message already exists in the history queue of if pMessage is null.
            /// </summary>
            /// <param name="pMessage"></param>
            private bool AddMessageToHistoryQueue(Message pMessage)
            {
                // Takes no lock of its own and relies on PostMessage holding _lock.
                if(pMessage == null) return false;
                if(_historyMessageDictionary.ContainsKey(pMessage.MessageId))
                {
                    return false;
                }
                _historyMessageQueue.Enqueue(pMessage);
                _historyMessageDictionary.Add(pMessage.MessageId, null);

                // The trim runs while the count is at or above 1000, so adding the 1000th message
                // drops the oldest one and leaves 999.
                while(_historyMessageQueue.Count >= _maxHistoryCount)
                {
                    var aRemoved = _historyMessageQueue.Dequeue();
                    _historyMessageDictionary.Remove(aRemoved.MessageId);
                }
                return true;
            }

            private void AddMessageToEventQueue(Message pMessage)
            {
                if(pMessage == null) { return; }
                lock(_lock)
                {
                    _eventMessageQueue.Enqueue(pMessage);
                }

                // The event is set after the enqueue, outside the lock. An AutoResetEvent stays
                // set until a wait consumes it, so a message queued while the thread is busy is
                // not missed.
                _messageEvent.Set();
            }

            private Message GetMessageFromEventQueue()
            {
                lock(_lock)
                {
                    return _eventMessageQueue.Count > 0 ? _eventMessageQueue.Dequeue() : null;
                }
            }

            #endregion

            #region Thread that is sending events

            private Thread _thread;

            private bool _continueProcessing = true;

            private void InitializeProcessMessageThread()
            {
                // A background thread, so it does not keep the process alive if Shutdown is never
                // called.
                _thread = new Thread(ProcessMessageRun) { IsBackground = true, Name = "MessageManager" };
                _thread.Start();
            }

            private void ProcessMessageRun()
            {
                // Drains the queue, then sleeps on the event once it is empty. Shutdown clears the
                // flag and sets the event to wake the thread for the final check.
                while(_continueProcessing)
                {
                    var aMessage = GetMessageFromEventQueue();
                    if(aMessage != null)
                    {
                        ProcessMessage(aMessage);
                    }
                    else
                    {
                        _messageEvent.WaitOne();
                    }
                }
            }

            /// <summary>
            /// This function must destroy the singleton. It's indeed very important
            /// that the shutdown is executed before the end of the application. In other
            /// words, it must be called manually on OnExited of the application.
            /// </summary>
            public static void Shutdown()
            {
                if(_this != null)
                {
                    lock(typeof(MessageManager))
                    {
                        if(_this != null)
                        {
                            _this._continueProcessing = false;
                            _this._messageEvent.Set();

                            // Join waits for the thread to leave its loop before the singleton is
                            // cleared; messages still queued at that point are not processed.
                            _this._thread.Join();
                            _this = null;
                        }
                    }
                }
            }

            private void ProcessMessage(Message pMessage)
            {
                ProcessMessageInReleaseMode(pMessage);
            }

            private bool _showErrorsEnabled = true;

            private void ProcessMessageInDebugMode(Message pMessage)
            {
                if(pMessage == null) { return; }

                string message = string.Empty;
                message += "Error from " + pMessage.SourceProcess + "\n\n";
                message += string.IsNullOrEmpty(pMessage.ShortMessage) ? "Unknown error" : pMessage.ShortMessage + "\n\n";
                message += string.IsNullOrEmpty(pMessage.LongMessage) ? string.Empty : pMessage.LongMessage + "\n\n";

                switch(pMessage.MessageType)
                {
                    case MessageType.Error:
                        {
                            if(_showErrorsEnabled)
                            {
                                message += "Do you want to disable future error messages?";
                                var aAnswer = MessageBoxYesNo(message, pMessage.Category + " Error", MessageBoxLevelWarning);
                                if(aAnswer == true)
                                {
                                    _showErrorsEnabled = false;
                                }
                            }
                            break;
                        }

                    case MessageType.FatalError:
                        {
                            message += "Do you want to exit the application?";
                            var answer = MessageBoxYesNo(message, pMessage.Category + " Fatal Error", MessageBoxLevelError);
                            if(answer == true)
                            {
                                ApplicationExit();
                                Environment.Exit(0);
                            }
                            break;
                        }
                }
            }

            private void ProcessMessageInReleaseMode(Message pMessage)
            {
                // Only FatalError messages get a reaction here. The host's MessageBoxOk is shown
                // on this thread, then ApplicationExit runs, and the process exits with code 0.
                if(pMessage == null || pMessage.MessageType != MessageType.FatalError) { return; }

                string _message = string.Empty;
                _message += string.IsNullOrEmpty(pMessage.ShortMessage) ? "Unknown error" : pMessage.ShortMessage + "\n\n";
                _message += "Press OK to close the application. Please contact customer support.";

                MessageBoxOk(_message, pMessage.Category + " Fatal Error", MessageBoxLevelError);

                ApplicationExit();
                Environment.Exit(0);
            }

            #endregion

            #region IMessageProvider Members

            private volatile Message _message;

            public event ProviderEventArgsDelegate<IMessageProvider, MessageEventArgs> _messageChanged;

            /// <summary>
            /// The new listener immediately gets an initialization event carrying the latest
            /// message, which is null if nothing has been posted yet. MessageFilter uses that event
            /// to pull the history.
            /// </summary>
            public void Add(IMessageListener pListener)
            {
                if(pListener == null) { return; }

                _messageChanged += pListener.HandleMessageChanged;
                pListener.HandleMessageChanged(this, new MessageEventArgs(Message, true));
            }

            public void Remove(IMessageListener pListener)
            {
                if(pListener != null)
                {
                    _messageChanged -= pListener.HandleMessageChanged;
                }
            }

            public Message Message
            {
          get { return _message; }
                private set
                {
                    // Null and a repeat of the current message (same Guid) raise no event.
                    if(value == null || value.Equals(_message)) { return; }
                    _message = value;
                    OnMessageChanged(new MessageEventArgs(value));
                }
            }

            private void OnMessageChanged(MessageEventArgs e)
            {
                if(_messageChanged != null)
                {
                    _messageChanged(this, e);
                }
            }

            #endregion

            #region IMessageListener members

            /// <summary>
            /// Builds a new list under _lock, so callers can iterate it without holding the lock.
            /// Categories match case-insensitively, and null entries in pCategories are skipped. A
            /// null pCategories returns everything, and a message matching several categories is
            /// added once.
            /// </summary>
            public List<Message> GetMessagesFromHistory(string[] pCategories)
            {
                lock(_lock)
                {
                    var aMessages = new List<Message>();
                    foreach(var item in _historyMessageQueue)
                    {
                        if(item != null)
                        {
                            var aAccepted = false;
                            if(pCategories == null)
                            {
                                aAccepted = true;
                            }
                            else
                            {
                                foreach(var aCategory in pCategories)
                                {
                                    if(aCategory == null) { continue; }
                                    if(item.Category.ToLower() == aCategory.ToLower()) { aAccepted = true; }
                                }
                            }

                            if(aAccepted) 
                            { 
                                aMessages.Add(item as Message);
                            }
                        }
                    }
                    return aMessages;
                }
            }

            public void HandleMessageChanged(IMessageProvider source, MessageEventArgs e)
            {
                // Only real messages from other providers are written, and they go straight to the
                // file without entering the history or the event queue.
                if(source != this && e != null && !e.Initialization)
                {
                    LogMessage(e.Message);
                }
            }

            #endregion
        }
    }
}
