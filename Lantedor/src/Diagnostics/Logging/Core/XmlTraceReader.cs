/*
 * Reads log entries back from a text stream that holds one self-closing XML element per line, the
 * form XmlTraceWriter writes. XmlLogEntry carries the decoded fields, and its constants are the
 * short attribute names shared with the writer. Each Read call takes one line, parses it as an XML
 * fragment and fills an XmlLogEntry from whichever known attributes it finds; EnumerateLogs
 * repeats Read until it returns false. A line that does not end in "/>" is held in m_partialLine
 * and prepended to the next line that does.
 */
using Lantedor.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Lantedor.Diagnostics.Logging.Core
{
    /// <summary>
    /// Represents a XML log data read from the fastLog trace or archive format.
    /// </summary>
    public class XmlLogEntry
    {
        /// <summary>
        /// The backslashes escape the colons so they are written literally instead of as the
        /// culture's time separator.
        /// </summary>
        public const string TimestampFormat = @"yyyy-MM-dd HH\:mm\:ss.fff";

        /// <summary>
        /// Attribute stored as UTC time in Ticks.
        /// </summary>
        public const string TimestampProperty = "t";

        /// <see cref="LogEntry.LogSeverity"/>
        public const string LogSeverityProperty = "s";

        /// <see cref="LogEntry.LoggerName"/>
        public const string LoggerNameProperty = "n";

        /// <see cref="LogEntry.Message"/>
        public const string MessageProperty = "m";

        /// <see cref="LogEntry.DetailedMessage"/>
        public const string DetailedMessageProperty = "dm";

        /// <see cref="LogEntry.Exception"/>
        public const string ExceptionProperty = "e";

        /// <see cref="LogEntry.LoggerFullName"/>
        public const string LoggerFullNameProperty = "fn";

        /// <see cref="LogEntry.Context"/>
        public const string ContextProperty = "c";

        /// <see cref="LogEntry.ThreadId"/>
        public const string ThreadIdProperty = "ti";

        /// <see cref="LogEntry.ThreadName"/>
        public const string ThreadNameProperty = "tn";

        /// <see cref="LogEntry.AppDomainName"/>
        public const string AppDomainNameProperty = "ad";

        /// <summary>
        /// Indentation of a log entry, used when archiving logs from a native camera
        /// </summary>
        public const string IndentationProperty = "i";

        /// <summary>
        /// Taken from the "t" attribute as ticks and marked UTC; stays default(DateTime) when the
        /// attribute is missing or not a valid Int64.
        /// </summary>
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// Set by casting the parsed integer, so a number that matches no named member is kept as
        /// it is.
        /// </summary>
        public LogSeverity LogSeverity { get; set; }
        public string LoggerName { get; set; }
        public string Message { get; set; }
        public string DetailedMessage { get; set; }
        public string Exception { get; set; }
        public string LoggerFullName { get; set; }
        public string Context { get; set; }
        public int ThreadId { get; set; }
        public string ThreadName { get; set; }
        public string AppDomainName { get; set; }
        /// <summary>
        /// Stays 0 when the attribute is missing, which is also what the writer means by leaving it
        /// out.
        /// </summary>
        public int Indentation { get; set; }
    }

    /// <summary>
    /// Disposing closes the StreamReader, and with it the underlying stream.
    /// </summary>
    public class XmlTraceReader : Disposable
    {
        private readonly StreamReader m_streamReader;
        private readonly XmlReaderSettings m_settings;
        /// <summary>
        /// Text of earlier lines that did not yet end in "/&gt;"; an empty string means nothing is
        /// pending.
        /// </summary>
        private string m_partialLine;

        /// <summary>
        /// FileShare.ReadWrite allows opening a trace that another process still has open for
        /// writing.
        /// </summary>
        public XmlTraceReader(string filePath)
            : this(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, FileOptions.SequentialScan))
        {
        }

        public XmlTraceReader(Stream stream)
        {
            m_streamReader = new StreamReader(stream);
            m_settings = new XmlReaderSettings();
            // CloseInput is false because each per-line XmlReader wraps a StringReader, not the
            // file stream. Fragment conformance lets a lone element with no XML declaration or
            // root parse.
            m_settings.CloseInput = false;
            m_settings.ConformanceLevel = ConformanceLevel.Fragment;
            m_settings.ValidationType = ValidationType.None;
            m_partialLine = String.Empty;
        }

        /// <summary>
        /// Enumerates the logs from the trace file.
        /// </summary>
        /// <returns>IEnumerable&lt;ILogEntry&gt;.</returns>
        public IEnumerable<XmlLogEntry> EnumerateLogs()
        {
            XmlLogEntry logEntry;
            while (Read(out logEntry))
                yield return logEntry;
        }
        /// <summary>
        /// Reads the next log from the file.
        /// </summary>
        /// <param name="logEntry">The log entry.</param>
        /// <returns>
        ///   <c>true</c> if a log entry was successfully read; otherwise, <c>false</c> when the end of the file is reached.
        /// </returns>
        public bool Read(out XmlLogEntry logEntry)
        {
            logEntry = null;
            string line = m_streamReader.ReadLine();
            if (line == null)
                return false;

            // Example: the line `<log m="a` is stored and false is returned; on the next call the
            // line `b" />` is joined to give `<log m="ab" />`. The line break between them is not
            // kept.
            if (!line.EndsWith("/>"))
            {
                m_partialLine += line;
                return false;
            }

            if (m_partialLine != String.Empty)
            {
                line = m_partialLine + line;
                m_partialLine = String.Empty;
            }

            var stringReader = new StringReader(line);
            var xmlReader = XmlReader.Create(stringReader, m_settings);

            // Skip to the start element
            while (true)
            {
                // If the text holds no start element, Read returns false and logEntry stays null.
                if (!xmlReader.Read())
                    return false;

                if (xmlReader.IsStartElement())
                    break;
            }

            logEntry = new XmlLogEntry();
            // Unknown attribute names fall through the switch and are ignored.
            while (xmlReader.MoveToNextAttribute())
            {
                string name = xmlReader.LocalName;
                switch (name)
                {
                    case XmlLogEntry.TimestampProperty:
                        long ticksValue;
                        // An unparseable number leaves the property at its default instead of
                        // throwing.
                        if (!Int64.TryParse(xmlReader.Value, out ticksValue))
                            break;

                        // A tick count outside DateTime's range makes this constructor throw
                        // ArgumentOutOfRangeException.
                        logEntry.Timestamp = new DateTime(ticksValue, DateTimeKind.Utc);
                        break;

                    case XmlLogEntry.LogSeverityProperty:
                        int severityValue;
                        if (!Int32.TryParse(xmlReader.Value, out severityValue))
                            break;

                        // The stored value is the enum's integer, as written by XmlTraceWriter.
                        logEntry.LogSeverity = (LogSeverity)severityValue;
                        break;

                    case XmlLogEntry.LoggerNameProperty:
                        logEntry.LoggerName = xmlReader.Value;
                        break;

                    case XmlLogEntry.MessageProperty:
                        logEntry.Message = xmlReader.Value;
                        break;

                    case XmlLogEntry.DetailedMessageProperty:
                        logEntry.DetailedMessage = xmlReader.Value;
                        break;

                    case XmlLogEntry.ExceptionProperty:
                        logEntry.Exception = xmlReader.Value;
                        break;

                    case XmlLogEntry.LoggerFullNameProperty:
                        logEntry.LoggerFullName = xmlReader.Value;
                        break;

                    case XmlLogEntry.ContextProperty:
                        logEntry.Context = xmlReader.Value;
                        break;


                    case XmlLogEntry.ThreadIdProperty:
                        int threadValue;
                        if (!Int32.TryParse(xmlReader.Value, out threadValue))
                            break;

                        logEntry.ThreadId = threadValue;
                        break;

                    case XmlLogEntry.ThreadNameProperty:
                        logEntry.ThreadName = xmlReader.Value;
                        break;

                    case XmlLogEntry.AppDomainNameProperty:
                        logEntry.AppDomainName = xmlReader.Value;
                        break;

                    case XmlLogEntry.IndentationProperty:
                        int indentValue;
                        if (Int32.TryParse(xmlReader.Value, out indentValue))
                            logEntry.Indentation = indentValue;
                        break;
                }
            }

            return true;
        }

        protected override void OnDispose()
        {
            m_streamReader.Close();
            base.OnDispose();
        }
    }
}
