/*
 * Log stream of the updater: every line goes, with a time stamp, to the log file, and to the
 * console when a user runs the updater interactively. A log file that cannot be written never
 * stops an update.
 */
using System;
using System.IO;

namespace Lantedor.Sharp.Firmware
{
    internal class LogStreamFileAndConsole : ILogStream
    {
        private readonly bool m_isInteractive;
        private readonly string m_fileName;
        private readonly object m_lock = new object();

        public LogStreamFileAndConsole(bool isInteractive, string fileName)
        {
            m_isInteractive = isInteractive;
            m_fileName = fileName;
        }

        public void WriteLine(string message)
        {
            if (m_isInteractive)
            {
                Console.WriteLine(message);
            }

            lock (m_lock)
            {
                try
                {
                    File.AppendAllText(m_fileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
                catch (Exception)
                {
                    // Logging is best effort: the update goes on.
                }
            }
        }
    }
}
