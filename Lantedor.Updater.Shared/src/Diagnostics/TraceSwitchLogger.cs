/*
 * Routes log messages into four TraceSources (Provider, UpdaterService, WebUpdater, AppSimulator),
 * which share one SourceSwitch and each write to their own file under a Logs folder through
 * CustomTextWriterTraceListener. Each Write method takes m_syncRoot, returns once the logger is
 * disposed, and traces to the requested source, or to UpdaterService when none is given. It then
 * passes the message in a finally block to the next logger in the LoggerBase chain. When the
 * switch is otherwise off, its level comes from UpdaterServiceConfiguration. Dispose closes every
 * listener before the chain is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Lantedor.Updater.Shared.Configuration;

namespace Lantedor.Updater.Shared.Diagnostics
{
    public sealed class TraceSwitchLogger : LoggerBase
    {
        #region Public Constants

        /// <summary>
        /// Subfolder created under the folder passed to the constructor; all four log files and
        /// their archives live there.
        /// </summary>
        public const string LogsFolderName = "Logs";

        #endregion Public Constants
        #region Private Fields

        /// <summary>
        /// Holds one entry per handled source and is filled once in the constructor. FindSource and
        /// DefaultSource read it, and nothing adds to it afterwards.
        /// </summary>
        private readonly Dictionary<TraceSourceType, TraceSource> m_traceSources;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Initializes the switch logger. Creates the directory and initializes the file
        /// logger
        /// </summary>
        /// <param name="currentFolder"> The folder where the logger will be located. </param>
        public TraceSwitchLogger(string currentFolder)
            : this(currentFolder, string.Empty)
        {
        }

        /// <summary>
        /// Serializes all writes and Dispose across threads, so the Disposed check and the trace
        /// call happen as one step.
        /// </summary>
        private readonly object m_syncRoot = new object();

        public TraceSwitchLogger(string currentFolder, string hostIdentifier)
        {
            // Strips characters that are not allowed in file names so the identifier can be
            // appended to each log file name. For example, "site/a" becomes "sitea", giving
            // "Providersitea.log"; an empty identifier gives "Provider.log".
            var identifier = RemoveIllegalPathCharacters(hostIdentifier);

            // One switch shared by all four sources, so its Level decides which event types reach
            // every log file.
            SourceSwitch = new SourceSwitch("updaterSwitch");

            // Provider needs this to find if logging to file is necessary
            if (SourceSwitch.Level == SourceLevels.Off)
            {
                // The switch reports Off when nothing configures it, so in that case the level is
                // read by the switch's DisplayName; an empty result leaves logging off.
                try
                {
                    var level = UpdaterServiceConfiguration.GetUpdaterSwitchConfiguration(SourceSwitch.DisplayName);
                    // Enum.Parse accepts a SourceLevels name such as "Warning" or comma-separated
                    // names that are combined as flags.
                    if (!string.IsNullOrEmpty(level))
                        SourceSwitch.Level = (SourceLevels)Enum.Parse(typeof(SourceLevels), level);
                }
                catch (Exception)
                {
                    // Any failure while reading or parsing the setting turns on all levels rather
                    // than leaving logging off.
                    SourceSwitch.Level = SourceLevels.All;
                }
            }

            // Initialize Trace sources
            m_traceSources = new Dictionary<TraceSourceType, TraceSource>
                             {
                                 {
                                     TraceSourceType.Provider, new TraceSource(TraceSourceType.Provider.ToString(),
                                         SourceLevels.All)
                                     {
                                         Switch = SourceSwitch
                                     }
                                     },
                                 {
                                     TraceSourceType.UpdaterService,
                                        new TraceSource(TraceSourceType.UpdaterService.ToString(), SourceLevels.All)
                                        {
                                            Switch = SourceSwitch
                                        }
                                     },
                                     {
                                     TraceSourceType.WebUpdater,
                                        new TraceSource(TraceSourceType.WebUpdater.ToString(), SourceLevels.All)
                                        {
                                            Switch = SourceSwitch
                                        }
                                     },
                                 {
                                     TraceSourceType.AppSimulator,
                                        new TraceSource(TraceSourceType.AppSimulator.ToString(), SourceLevels.All)
                                        {
                                            Switch = SourceSwitch
                                        }
                                     }
                             };

            // Each source gets its own file named after the source plus the identifier, for
            // example UpdaterService.log inside Logs when no identifier is given.
            currentFolder = Path.Combine(currentFolder, LogsFolderName);

            var providerLogPath = Path.Combine(
                currentFolder,
                TraceSourceType.Provider.ToString() + identifier + ".log");
            // The listener constructor creates the Logs folder, opens or defers the file and trims
            // old archives. Exceptions it throws, for example on a folder that cannot be created,
            // propagate out of this constructor.
            m_traceSources[TraceSourceType.Provider].Listeners.Add(
                new CustomTextWriterTraceListener(providerLogPath));

            var serviceLogPath = Path.Combine(
                currentFolder,
                TraceSourceType.UpdaterService.ToString() + identifier + ".log");
            m_traceSources[TraceSourceType.UpdaterService].Listeners.Add(
                new CustomTextWriterTraceListener(serviceLogPath));

            var webUpdaterLogPath = Path.Combine(
                currentFolder,
                TraceSourceType.WebUpdater.ToString() + identifier + ".log");
            m_traceSources[TraceSourceType.WebUpdater].Listeners.Add(
                new CustomTextWriterTraceListener(webUpdaterLogPath));

            var appSimulatorLogPath = Path.Combine(
                currentFolder,
                TraceSourceType.AppSimulator.ToString() + identifier + ".log");
            m_traceSources[TraceSourceType.AppSimulator].Listeners.Add(
                new CustomTextWriterTraceListener(appSimulatorLogPath));
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Gets the source switch.
        /// </summary>
        /// <value> The source switch. </value>
        public SourceSwitch SourceSwitch { get; private set; }

        #endregion Public Properties
        #region Private Properties

        /// <summary>
        /// The source used by the overloads that take no TraceSourceType, and the fallback in
        /// FindSource.
        /// </summary>
        private TraceSource DefaultSource
        {
            get
            {
                return m_traceSources[TraceSourceType.UpdaterService];
            }
        }

        #endregion Private Properties

        #region Public Methods

        /// <summary>
        /// Disposes the file writing listeners of the switch logger
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Listeners are disposed under the same lock that writes take, so no write reaches a
            // closed listener. base.Dispose then sets Disposed and disposes the next logger in the
            // chain.
            lock (m_syncRoot)
            {
                // Only the first Dispose(true) closes the listeners, because base.Dispose sets
                // Disposed; later calls go straight to base, which returns at once.
                if (!Disposed)
                    if (disposing)
                        foreach (var traceSource in m_traceSources)
                            foreach (TraceListener listener in traceSource.Value.Listeners)
                            {
                                // Dispose every file listener
                                listener.Dispose();
                            }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Traces the debug.
        /// </summary>
        /// <param name="message"> The message. </param>
        public override void WriteDebug(string message)
        {
            lock (m_syncRoot)
            {
                // Checked under the lock, so a write racing with Dispose either completes first or
                // is skipped.
                if (Disposed)
                    return;

                try
                {
                    // TraceSource drops events below the shared switch level before they reach the
                    // listener. The thread id is passed as the event id, but the listener ignores
                    // that id and stamps the thread id itself; the source's name, here
                    // UpdaterService, becomes the source column.
                    DefaultSource.TraceEvent(TraceEventType.Verbose, Thread.CurrentThread.ManagedThreadId, message);
                }
                finally
                {
                    // Placed in finally so the next logger in the chain still receives the message
                    // when tracing throws; the exception propagates afterwards.
                    base.WriteDebug(message);
                }
            }
        }

        /// <summary>
        /// Traces the debug.
        /// </summary>
        /// <param name="source"> The source. </param>
        /// <param name="message"> The message. </param>
        public override void WriteDebug(TraceSourceType source, string message)
        {
            lock (m_syncRoot)
            {
                if (Disposed)
                    return;

                try
                {
                    var currentSource = FindSource(source);
                    currentSource.TraceEvent(TraceEventType.Verbose, Thread.CurrentThread.ManagedThreadId, message);
                }
                finally
                {
                    // The chain receives only the message, through the overload without a source,
                    // so the next logger does not learn which source was requested.
                    base.WriteDebug(message);
                }
            }
        }

        /// <summary>
        /// Adds a new error entry to the log
        /// </summary>
        /// <param name="exception"> The object containing the error </param>
        public override void WriteError(Exception exception)
        {
            lock (m_syncRoot)
            {
                if (Disposed)
                    return;

                try
                {
                    // Only the outer exception's message and stack trace are written, between
                    // dashed rules; inner exceptions are not expanded. In the file, the listener
                    // trims the final line break and indents each following line under the first.
                    var buffer = new StringBuilder();
                    buffer.AppendLine("----------------------------------------------------------------------------------");
                    buffer.AppendLine(exception.Message);
                    buffer.AppendLine(exception.StackTrace);
                    buffer.AppendLine("----------------------------------------------------------------------------------");

                    DefaultSource.TraceEvent(TraceEventType.Error, Thread.CurrentThread.ManagedThreadId, buffer.ToString());
                }
                finally
                {
                    // The chain receives the exception object rather than the text built here, so
                    // the next logger formats it itself.
                    base.WriteError(exception);
                }
            }
        }

        /// <summary>
        /// Adds a new error entry to the log
        /// </summary>
        /// <param name="message"> The message containing the error </param>
        public override void WriteError(string message)
        {
            lock (m_syncRoot)
            {
                if (Disposed)
                    return;

                try
                {
                    DefaultSource.TraceEvent(TraceEventType.Error, Thread.CurrentThread.ManagedThreadId, message);
                }
                finally
                {
                    base.WriteError(message);
                }
            }
        }

        /// <summary>
        /// Same framing as the overload without a source, but traced to the file of the requested
        /// source.
        /// </summary>
        public override void WriteError(TraceSourceType source, Exception exception)
        {
            lock (m_syncRoot)
            {
                if (Disposed)
                    return;

                try
                {
                    var buffer = new StringBuilder();
                    buffer.AppendLine("----------------------------------------------------------------------------------");
                    buffer.AppendLine(exception.Message);
                    buffer.AppendLine(exception.StackTrace);
                    buffer.AppendLine("----------------------------------------------------------------------------------");

                    var currentSource = FindSource(source);
                    currentSource.TraceEvent(TraceEventType.Error, Thread.CurrentThread.ManagedThreadId, buffer.ToString());
                }
                finally
                {
                    // As with the other overloads that take a source, the chain receives the call
                    // without the source.
                    base.WriteError(exception);
                }
            }
        }

        public override void WriteError(TraceSourceType source, string message)
        {
            lock (m_syncRoot)
            {
                if (Disposed)
                    return;

                try
                {
                    var currentSource = FindSource(source);
                    currentSource.TraceEvent(TraceEventType.Error, Thread.CurrentThread.ManagedThreadId, message);
                }
                finally
                {
                    base.WriteError(message);
                }
            }
        }

        /// <summary>
        /// Writes the information.
        /// </summary>
        /// <param name="message"> The message. </param>
        public override void WriteInfo(string message)
        {
            lock (m_syncRoot)
            {
                if (Disposed)
                    return;

                try
                {
                    DefaultSource.TraceEvent(TraceEventType.Information, Thread.CurrentThread.ManagedThreadId, message);
                }
                finally
                {
                    base.WriteInfo(message);
                }
            }
        }

        /// <summary>
        /// Writes the information.
        /// </summary>
        /// <param name="source"> The source. </param>
        /// <param name="message"> The message. </param>
        public override void WriteInfo(TraceSourceType source, string message)
        {
            lock (m_syncRoot)
            {
                if (Disposed)
                    return;

                try
                {
                    var currentSource = FindSource(source);
                    currentSource.TraceEvent(TraceEventType.Information, Thread.CurrentThread.ManagedThreadId, message);
                }
                finally
                {
                    base.WriteInfo(message);
                }
            }
        }

        /// <summary>
        /// Traces an empty message, which CustomTextWriterTraceListener.WriteFormattedLine turns
        /// into a separator. It is traced at Information, so the switch must let Information
        /// through for separators to appear.
        /// </summary>
        public override void WriteSeparator(TraceSourceType source)
        {
            lock (m_syncRoot)
            {
                if (Disposed)
                    return;

                try
                {
                    var currentSource = FindSource(source);
                    currentSource.TraceEvent(TraceEventType.Information, Thread.CurrentThread.ManagedThreadId,
                        string.Empty);
                }
                finally
                {
                    // Unlike the other overloads that take a source, this one passes the source on
                    // down the chain.
                    base.WriteSeparator(source);
                }
            }
        }

        /// <summary>
        /// Adds a new warning entry to the log
        /// </summary>
        /// <param name="message"> The message containing the warning </param>
        public override void WriteWarning(string message)
        {
            lock (m_syncRoot)
            {
                if (Disposed)
                    return;

                try
                {
                    DefaultSource.TraceEvent(TraceEventType.Warning, Thread.CurrentThread.ManagedThreadId, message);
                }
                finally
                {
                    base.WriteWarning(message);
                }
            }
        }

        /// <summary>
        /// Writes source the warning.
        /// </summary>
        /// <param name="source"> The source. </param>
        /// <param name="message"> The message. </param>
        public override void WriteWarning(TraceSourceType source, string message)
        {
            lock (m_syncRoot)
            {
                if (Disposed)
                    return;

                try
                {
                    var currentSource = FindSource(source);
                    currentSource.TraceEvent(TraceEventType.Warning, Thread.CurrentThread.ManagedThreadId, message);
                }
                finally
                {
                    base.WriteWarning(message);
                }
            }
        }

        #endregion Public Methods
        #region Private Methods

        /// <summary>
        /// Returns null or empty input unchanged; otherwise it removes every character that is
        /// invalid in a file name or a path.
        /// </summary>
        private static string RemoveIllegalPathCharacters(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return fileName;

            var invalidPathChars = new string(Path.GetInvalidFileNameChars()) +
                                   new string(Path.GetInvalidPathChars());
            // Escaping lets the invalid characters be listed literally inside a single regex
            // character class.
            var removeIllegalCharsRegex =
                new Regex(string.Format("[{0}]", Regex.Escape(invalidPathChars)));

            var newPath = removeIllegalCharsRegex.Replace(fileName, string.Empty);

            if (newPath.Length != 0)
                return newPath;

            // Reached when every character was invalid. A random name from Path.GetRandomFileName
            // is used so the log files still get a suffix, but it differs on each construction.
            return Path.GetRandomFileName();
        }

        /// <summary>
        /// Finds the specified trace source.
        /// </summary>
        /// <param name="traceSourceType"> Type of the trace source. </param>
        /// <returns> the specified trace source </returns>
        private TraceSource FindSource(TraceSourceType traceSourceType)
        {
            // Falls back to UpdaterService for any TraceSourceType that has no entry in
            // m_traceSources.
            var defaultSource = m_traceSources[TraceSourceType.UpdaterService];

            try
            {
                return m_traceSources.ContainsKey(traceSourceType) ? m_traceSources[traceSourceType] : defaultSource;
            }
            catch
            {
                // No trace source was found for a specified host.
                // We log with a service as a default.

                return defaultSource;
            }
        }

        #endregion Private Methods
    }
}
