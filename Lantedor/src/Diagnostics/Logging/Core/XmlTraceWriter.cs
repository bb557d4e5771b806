/*
 * Writes each LogEntry as one self-closing "log" element followed by a newline, using the short
 * attribute names defined on XmlLogEntry so that XmlTraceReader can read the lines back. The
 * XmlWriter runs in fragment mode over the caller's stream and does not close it itself; Flush
 * pushes buffered output down, and disposal flushes and then closes the stream.
 */
using Lantedor.Diagnostics;
using Lantedor.Text;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Xml;

namespace Lantedor.Diagnostics.Logging.Core
{
    public class XmlTraceWriter : Disposable
    {
        private readonly Stream m_stream;
        private readonly XmlWriter m_writer;

        /// <summary>
        /// Read straight from the stream, so it can lag behind entries still buffered in the
        /// XmlWriter until Flush is called.
        /// </summary>
        public long Position { get { return m_stream.Position; } }

        public XmlTraceWriter(Stream stream)
        {
            m_stream = stream;
            // There's no way to change newLine from environment.NewLine at the moment.
            // However, newLine is only used when Indent = true which we'll never do. It's actually useless in case of a XmlTextWriter.
            var settings = new XmlWriterSettings();
            settings.Indent = false;
            settings.CloseOutput = false;
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            m_writer = XmlWriter.Create(stream, settings);
        }

        public void Write(LogEntry logEntry)
        {
            m_writer.WriteStartElement("log");
            // Ticks are written as they are; the reader marks them UTC whatever Kind the timestamp
            // had.
            WriteAttribute(XmlLogEntry.TimestampProperty, logEntry.Timestamp.Ticks.ToString());
            WriteAttribute(XmlLogEntry.LogSeverityProperty, ((int)logEntry.LogSeverity).ToString());
            WriteAttribute(XmlLogEntry.LoggerNameProperty, logEntry.LoggerName);
            WriteAttribute(XmlLogEntry.MessageProperty, logEntry.Message);
            WriteAttribute(XmlLogEntry.DetailedMessageProperty, logEntry.DetailedMessage);
            // The exception is stored only as its ToString text, so it comes back as a string, not
            // an Exception.
            WriteAttribute(XmlLogEntry.ExceptionProperty, logEntry.Exception == null ? String.Empty : logEntry.Exception.ToString());
            WriteAttribute(XmlLogEntry.LoggerFullNameProperty, logEntry.LoggerFullName);
            WriteAttribute(XmlLogEntry.ContextProperty, logEntry.Context);
            WriteAttribute(XmlLogEntry.ThreadIdProperty, logEntry.ThreadId.ToString());
            WriteAttribute(XmlLogEntry.ThreadNameProperty, logEntry.ThreadName);
            WriteAttribute(XmlLogEntry.AppDomainNameProperty, logEntry.AppDomainName);
            // Written only when positive; otherwise the reader leaves Indentation at 0.
            if (logEntry.Indentation > 0)
                WriteAttribute(XmlLogEntry.IndentationProperty, logEntry.Indentation.ToString());
            m_writer.WriteEndElement();
            // The newline puts each entry on its own line, which the reader relies on since it
            // reads line by line and expects each line to end in "/>".
            m_writer.WriteRaw(Environment.NewLine);
        }

        public void Flush()
        {
            m_writer.Flush();
        }

        private void WriteAttribute(string name, string value)
        {
            // Null and empty values are left out entirely, so the reader gives back null for those
            // string properties.
            if (String.IsNullOrEmpty(value))
                return;

            m_writer.WriteAttributeString(name, value);
        }

        protected override void OnDispose()
        {
            m_writer.Flush();
            m_stream.Close();

            base.OnDispose();
        }
    }
}
