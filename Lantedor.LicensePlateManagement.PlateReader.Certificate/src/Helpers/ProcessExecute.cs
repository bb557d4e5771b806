using System;
using System.Diagnostics;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Helpers
{
    /// <summary>
    /// Runs a program to its end and gives its exit code; the source name tags the traces.
    /// </summary>
    public class ProcessExecute : IDisposable
    {
        private readonly string m_sourceName;
        private Process m_process;

        public ProcessExecute(string sourceName)
        {
            m_sourceName = sourceName;
        }

        public string StandardOutput { get; private set; }

        public int Execute(string program, string arguments)
        {
            var startInfo = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            m_process = Process.Start(startInfo);
            StandardOutput = m_process.StandardOutput.ReadToEnd();
            string standardError = m_process.StandardError.ReadToEnd();
            m_process.WaitForExit();
            if (!string.IsNullOrEmpty(standardError))
            {
                Trace.WriteLine($"{m_sourceName}: {program}: {standardError}");
            }

            return m_process.ExitCode;
        }

        public void Dispose()
        {
            m_process?.Dispose();
        }
    }
}
