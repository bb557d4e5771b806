using System;
using System.IO;

namespace QualaZo.Common.Utilities.Files
{
    /// <summary>
    /// A text log file written line by line and flushed after each line. Lines are indented by
    /// one tab per Indent level and, while PrintTime is set, start with the time of day.
    /// </summary>
    public class LogFile
    {
        private const string Divider = "--------------------------------------------------------------------------------";
        private readonly object m_lock = new object();
        private int m_indentLevel;

        public LogFile(string fileName, bool append = false)
        {
            FileName = fileName;
            PrintTime = true;
            if (!append)
            {
                File.WriteAllText(fileName, string.Empty);
            }
        }

        public string FileName { get; private set; }

        public bool PrintTime { get; set; }

        public void Indent()
        {
            m_indentLevel++;
        }

        public void Unindent()
        {
            if (m_indentLevel > 0)
            {
                m_indentLevel--;
            }
        }

        /// <summary>
        /// Writes a divider line and the date, to mark where a new run starts.
        /// </summary>
        public void WriteDivider()
        {
            Append(Divider + Environment.NewLine + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + Environment.NewLine);
        }

        /// <summary>
        /// Writes one line and returns the number of characters written.
        /// </summary>
        public int WriteLine(string text = "")
        {
            var line = (PrintTime ? DateTime.Now.ToString("HH:mm:ss.fff") + " " : string.Empty) + new string('\t', m_indentLevel) + text + Environment.NewLine;
            Append(line);
            return line.Length;
        }

        private void Append(string text)
        {
            lock (m_lock)
            {
                File.AppendAllText(FileName, text);
            }
        }
    }
}
