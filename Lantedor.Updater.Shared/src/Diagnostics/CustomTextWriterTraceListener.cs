/*
 * Writes trace output to one log file as tab-separated columns of timestamp, thread id, event
 * type, source and message, and rolls the file over once it is older than LogArchiver.Expiration.
 * Every TraceListener override funnels into WriteFormattedLine. Under one lock, that method checks
 * for disposal, calls CheckForLogArchiving to archive or reopen the file, and then writes either a
 * separator or a formatted line. BuildNewLog creates the StreamWriter lazily and ArchiveLog drops
 * it, while the file's creation time drives the archive decision. Continuation lines of multi-line
 * messages are indented by m_padding, which the constructor measures once.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Lantedor.Updater.Shared.Diagnostics
{
    /// <summary>
    /// Defines a simple File Writer
    /// </summary>
    internal sealed class CustomTextWriterTraceListener : TraceListener
    {
        /// <summary>
        /// Tag marking a message to be highlighted in the log.
        /// </summary>
        public const string HighlightTag = "-->";

        /// <summary>
        /// Same column layout as LinePattern but without brackets, filled with blanks to build
        /// BlankLine, the indent written before the dashed rules around highlighted messages.
        /// </summary>
        private const string BlankLinePattern = "{0}\t {1,2} \t{2,-12}\t{3,-10}\t{4}";

        private const string LinePattern = "{0}\t[{1,2}]\t{2,-12}\t{3,-10}\t{4}";
        /// <summary>
        /// The 23 spaces match the length of a yyyy-MM-dd HH:mm:ss.fff timestamp, so the dashes
        /// appended to BlankLine line up with the columns of a formatted line.
        /// </summary>
        private static readonly string BlankLine = string.Format(BlankLinePattern,
            "                       ",
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty);

        private readonly string m_filePath;

        private readonly string m_logsFolder;

        /// <summary>
        /// Length of a formatted line with an empty source and message; PadMessageLines uses it to
        /// indent continuation lines.
        /// </summary>
        private readonly int m_padding;

        private bool m_disposed;

        /// <summary>
        /// Replaced by BuildNewLog and refreshed by LogArchiver, so its CreationTimeUtc reflects
        /// the file currently being written.
        /// </summary>
        private FileInfo m_fileInfo;

        private StreamWriter m_streamWriter;

        /// <summary>
        /// Guards m_streamWriter and m_disposed. Dispose and WriteFormattedLine both take this
        /// lock, so a write never runs against a closed writer.
        /// </summary>
        private readonly object m_streamWriterSyncRoot = new object();

        /// <summary>
        /// Requires a path with both a folder and a file name, and creates the folder if it is
        /// missing. Archives of this file name are then trimmed through
        /// LogArchiver.DeleteOldestLogs, which removes the oldest by creation time down to
        /// MaxArchiveCount (5 by default).
        /// </summary>
        public CustomTextWriterTraceListener(string fullPath)
        {
            // Parse the directory.
            if (string.IsNullOrEmpty(fullPath))
                throw new ArgumentNullException("fullPath", "Log file path has not been specified.");

            var path = fullPath;

            m_logsFolder = Path.GetDirectoryName(path);

            if (string.IsNullOrEmpty(m_logsFolder))
                throw new ArgumentNullException("fullPath", "Log path has not been specified.");

            // Parse the filename.
            var fileName = Path.GetFileName(path);
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentNullException("fullPath", "Log filename has not been specified.");

            // Create directory.
            if (!Directory.Exists(m_logsFolder))
                Directory.CreateDirectory(m_logsFolder);

            // Set the complete file path.
            m_filePath = Path.Combine(m_logsFolder, fileName);

            // FileInfo
            m_fileInfo = new FileInfo(m_filePath);
            // An existing file is left unopened here. Its writer is opened on the first write by
            // CheckForLogArchiving, which archives the file first if it has already expired.
            if (!m_fileInfo.Exists)
                BuildNewLog();

            // Delete the oldest log stored for this particular service
            LogArchiver.DeleteOldestLogs(m_fileInfo.Name, m_logsFolder);

            // Calculate padding
            var threadName = Thread.CurrentThread.Name == null
                ? Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture)
                : Thread.CurrentThread.Name + ":" + Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture);

            // Example: on an unnamed thread with id 5 this gives the 23-character timestamp, a
            // tab, "[ 5]", a tab, "Information" padded to 12, a tab, 10 blank source characters
            // and a tab, so m_padding is 53. A named thread adds its name and a colon.
            var message = string.Format(LinePattern,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                threadName,
                TraceEventType.Information,
                string.Empty,
                string.Empty);

            // Set padding
            m_padding = message.Length;
        }

        protected override void Dispose(bool disposing)
        {
            lock (m_streamWriterSyncRoot)
            {
                // Only the first call with disposing true flushes and closes the writer; later
                // writes see m_disposed and return.
                if (!m_disposed)
                    if (disposing)
                    {
                        m_disposed = true;
                        if (m_streamWriter != null)
                        {
                            // Flush
                            m_streamWriter.Flush();

                            m_streamWriter.Dispose();
                        }
                    }
            }

            base.Dispose(disposing);
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id,
            object data)
        {
            WriteFormattedLine(source, eventType, data.ToString());
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id)
        {
            WriteFormattedLine(source, eventType, string.Empty);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id,
            string format, params object[] args)
        {
            WriteFormattedLine(source, eventType, string.Format(format, args));
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id,
            string message)
        {
            WriteFormattedLine(source, eventType, message);
        }

        /// <summary>
        /// Write and WriteLine both log a complete Verbose line with source "n/a"; Write does not
        /// continue a partial line.
        /// </summary>
        public override void Write(string message)
        {
            WriteFormattedLine("n/a", TraceEventType.Verbose, message);
        }

        public override void WriteLine(string message)
        {
            WriteFormattedLine("n/a", TraceEventType.Verbose, message);
        }

        /// <summary>
        /// The writer is closed first so that LogArchiver can copy, merge or delete the file; the
        /// caller reopens it through BuildNewLog.
        /// </summary>
        private void ArchiveLog()
        {
            if (m_streamWriter != null)
            {
                m_streamWriter.Dispose();
                m_streamWriter = null;
            }
            LogArchiver.ArchiveCurrentLog(m_logsFolder, m_fileInfo);
        }

        private void BuildNewLog()
        {
            // Create the FileInfo
            m_fileInfo = new FileInfo(m_filePath);

            // Creates file if it doesn't exist
            if (!m_fileInfo.Exists)
            {
                using (m_fileInfo.Create())
                {
                }

                // Stamped explicitly because MustArchive measures the log's age from
                // CreationTimeUtc.
                m_fileInfo.CreationTimeUtc = DateTime.UtcNow;
            }

            // Appends to the file, lets other processes read it while it is open, and flushes
            // every line as it is written.
            m_streamWriter = new StreamWriter(File.Open(m_filePath, FileMode.Append, FileAccess.Write, FileShare.Read))
                                 {
                                     AutoFlush = true
                                 };
        }

        /// <summary>
        /// Returns early only when a writer is open and the log is younger than
        /// LogArchiver.Expiration (one day by default). Otherwise an expired existing log is
        /// archived, and a new writer is opened in both cases; this also covers the first write
        /// after the constructor deferred opening.
        /// </summary>
        private void CheckForLogArchiving()
        {
            // Create StreamWriter if null
            if (m_streamWriter != null && !LogArchiver.MustArchive(m_fileInfo.CreationTimeUtc))
                return;

            // Do we need archiving?
            if (m_fileInfo.Exists && LogArchiver.MustArchive(m_fileInfo.CreationTimeUtc))
                ArchiveLog();

            // Rebuild the log
            BuildNewLog();
        }

        /// <summary>
        /// Left pad message such as when multiple lines are printed.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <returns>
        /// The padded message.
        /// </returns>
        private string PadMessageLines(string message)
        {
            // Separate lines
            var lines = message.Split(new[] { System.Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            // The split drops blank lines, so a message made only of line breaks yields no parts
            // and is returned unchanged.
            if (lines.Length == 0)
                return message;

            // Add the first line
            var buildMessage = lines[0];

            for (var index = 1; index < lines.Length; index++)
            {
                var line = lines[index];

                // Pad + space
                var padding = string.Format("{{0,{0}}}", m_padding + line.Length + 11);

                // For a 3-character line with m_padding 53, the format is "{0,67}": right
                // alignment places 64 spaces, m_padding plus 11, before the text.
                buildMessage = buildMessage + System.Environment.NewLine + string.Format(padding, line);
            }

            return buildMessage;
        }

        /// <summary>
        /// Format the log message [] [] [] [] Content
        /// </summary>
        /// <param name="source"> Source </param>
        /// <param name="eventType"> Event Type </param>
        /// <param name="message"> Content </param>
        private void WriteFormattedLine(string source, TraceEventType eventType, string message)
        {
            // Prevent access to the stream when it's being correctly disposed
            lock (m_streamWriterSyncRoot)
            {
                // If we are correctly disposing, then we exit
                if (m_disposed)
                    return;

                // Any exception from archiving or writing is discarded, so a failed log write does
                // not propagate to the code that traced.
                try
                {
                    // Runs before every write so that the writer exists and an expired log is
                    // rolled over before the line lands in it.
                    CheckForLogArchiving();

                    // Is message null
                    if (string.IsNullOrEmpty(message))
                    {
                        // A null or empty message, as sent by the parameterless TraceEvent or by
                        // TraceSwitchLogger.WriteSeparator, writes a separator instead of a line.
                        WriteSeparator();
                        return;
                    }

                    // Get the thread ID
                    var threadID = Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture);

                    // Set to highlight if message contains the tag
                    var highlight = message.IndexOf(HighlightTag, StringComparison.CurrentCultureIgnoreCase) > (-1);

                    // Clean the tag if needed
                    message = message.Replace(HighlightTag, string.Empty).Trim();

                    // Format the line
                    var line = string.Format(LinePattern,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        threadID,
                        eventType,
                        source,
                        PadMessageLines(message));

                    // Write the blank line and filled line
                    if (highlight)
                    {
                        // A message containing "-->" is framed by an empty line and a dashed rule
                        // before and after it. Each rule is as long as the message after the tag
                        // is removed and it is trimmed.
                        m_streamWriter.WriteLine(string.Empty);
                        m_streamWriter.WriteLine(CustomTextWriterTraceListener.BlankLine + new string('-', message.Length));
                    }

                    m_streamWriter.WriteLine(line);

                    if (highlight)
                    {
                        m_streamWriter.WriteLine(CustomTextWriterTraceListener.BlankLine + new string('-', message.Length));
                        m_streamWriter.WriteLine(string.Empty);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A fixed rule framed by empty lines, written without a timestamp or any columns.
        /// </summary>
        private void WriteSeparator()
        {
            m_streamWriter.WriteLine();
            m_streamWriter.WriteLine("------------------------------------------------------------------------------------------------------------------------------");
            m_streamWriter.WriteLine();
        }
    }
}
