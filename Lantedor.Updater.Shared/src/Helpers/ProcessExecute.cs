/*
 * Runs an external program on a background thread and blocks the caller until that thread signals
 * that it is done, rethrowing anything it failed with. Execute stores the request in fields,
 * starts ProcessThread and waits on a ManualResetEvent. ProcessThread launches the process with
 * redirected streams (through the shell, without them, when elevation is requested) and logs
 * warnings from standard error. It appends standard output to a buffer
 * that GetStdOut returns, then writes the exit code or a wrapped exception back into fields before
 * setting the event. Call Execute before GetStdOut, and Dispose when finished.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Lantedor.Updater.Shared.Diagnostics;

namespace Lantedor.Updater.Shared.Helpers
{
    /// <summary>
    /// Process executing class.
    /// </summary>
    public class ProcessExecute : IDisposable
    {
        #region Private members
        private string m_arguments;
        private bool m_disposed;
        private int m_exitCode;
        /// <summary>
        /// Replaced on every Execute call; Dispose waits on whichever thread was started last.
        /// </summary>
        private Thread m_processThread;
        private string m_program;
        private bool m_requestPrivilegeElevation;
        /// <summary>
        /// Never cleared, so output from several Execute calls on one instance accumulates here.
        /// </summary>
        private string m_stdOut;
        /// <summary>
        /// Set by the worker thread on failure or timeout and read by Execute after the wait; it is
        /// cleared at the start of each Execute call.
        /// </summary>
        private Exception m_threadWrappedException;
        /// <summary>
        /// Set in the worker's finally block, so Execute wakes whether the process succeeds, times
        /// out or throws.
        /// </summary>
        private ManualResetEvent m_wait;
        private string m_workingFolder;
        #endregion

        #region Methods
        /// <summary>
        /// Disposes the current instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the current instance.
        /// </summary>
        /// <param name="disposing">If we are disposing the full instance or not.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls harmless.
            if (m_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Gives a still-running worker up to one second to finish rather than blocking
                // indefinitely.
                if (m_processThread != null && m_processThread.IsAlive)
                {
                    m_processThread.Join(1000);
                }

                if (m_wait != null && !m_processThread.IsAlive)
                {
                    m_wait.Close();
                }
            }

            m_disposed = true;
        }

        /// <summary>
        /// Handles data error output received from the process execution.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The error data event arguments.</param>
        private void OnConsoleDataErrorReceived(object sender, DataReceivedEventArgs e)
        {
            // Blank stderr lines, including the null sent when the stream closes, produce no
            // warning.
            if (e == null || string.IsNullOrEmpty(e.Data))
            {
                return;
            }

            Logger.Instance.WriteWarning(string.Format("(ProcessExecute) Warning: {0}.", e.Data));
        }

        /// <summary>
        /// Handles standard output data received from the process execution.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The data received</param>
        private void OnConsoleDataReceived(object sender, DataReceivedEventArgs e)
        {
            // A null Data value, raised when the stream ends, is stored as an empty line, so lines
            // "a" then null give "a\r\n\r\n".
            var data = e.Data ?? string.Empty;
            Logger.Instance.WriteDebug("(ProcessExecute) " + data);
            m_stdOut += string.Format("{0}\r\n", data);
        }

        /// <summary>
        /// Executes the given process.
        /// </summary>
        /// <param name="program">The path to the program.</param>
        /// <param name="arguments">The command line arguments.</param>
        /// <param name="workingFolder">The working folder for the process.</param>
        /// <param name="requestPrivilegeElevation">Gets if the process should execute
        /// with the highest administrative privileges.</param>
        /// <returns>The process exit code.</returns>
        public int Execute(
           string program,
           string arguments,
           string workingFolder = null,
           bool requestPrivilegeElevation = false)
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException("This object is disposed.");
            }

            m_program = program;
            m_arguments = arguments;
            m_workingFolder = workingFolder;
            m_requestPrivilegeElevation = requestPrivilegeElevation;

            // A fresh event and thread are created per call, so an instance can run several
            // programs one after another.
            if (m_wait != null && !m_processThread.IsAlive)
            {
                m_wait.Close();
            }

            m_threadWrappedException = null;
            m_wait = new ManualResetEvent(false);
            m_processThread = new Thread(ProcessThread) { IsBackground = true };
            m_processThread.Start();
            // Waits 6000 ms, one second longer than the worker's 5000 ms process wait, so the
            // worker normally records its result or timeout first.
            if (!m_wait.WaitOne(6000))
            {
                throw new TimeoutException("The process thread did not finish in time.");
            }

            // A timeout also arrives here as a TimeoutException, so callers never see the
            // int.MinValue exit code as a return value.
            if (m_threadWrappedException != null)
            {
                throw new Exception(
                    "An execution error occurred while running the process thread. "
                    + "Please check inner exception for more details.",
                    m_threadWrappedException);
            }

            return m_exitCode;
        }

        /// <summary>
        /// Retrieves the output data that has been collected when executing the process.
        /// </summary>
        /// <returns>The output that has been collected when executing the process.</returns>
        public string GetStdOut()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException("This object is disposed.");
            }

            return m_stdOut;
        }

        /// <summary>
        /// Separate thread for the process execution.
        /// </summary>
        private void ProcessThread()
        {
            try
            {
                var programName = Path.GetFileName(m_program);

                var debugText =
                    string.Format(
                        "(ProcessExecute) The process '{0}', with arguments {1}, at working directory {2}{3} will be " +
                        "executed.",
                        programName,
                        m_arguments ?? "<NULL>",
                        m_workingFolder ?? "<NULL>",
                        m_requestPrivilegeElevation ? " with requested privileges elevation" : "");

                Logger.Instance.WriteDebug(debugText);

                // Redirecting the streams requires UseShellExecute to be false; standard input is
                // redirected but never written to. The RunAs verb of an elevation needs the shell,
                // so an elevated process runs without redirected streams.
                var startInfo = new ProcessStartInfo(m_program, m_arguments)
                {
                    UseShellExecute = m_requestPrivilegeElevation,
                    RedirectStandardOutput = !m_requestPrivilegeElevation,
                    RedirectStandardError = !m_requestPrivilegeElevation,
                    RedirectStandardInput = !m_requestPrivilegeElevation,
                    CreateNoWindow = true
                };

                if (m_requestPrivilegeElevation)
                {
                    startInfo.Verb = "RunAs";
                }

                if (m_workingFolder != null)
                {
                    startInfo.WorkingDirectory = m_workingFolder;
                }

                using (var process = new Process { StartInfo = startInfo })
                {
                    process.OutputDataReceived += OnConsoleDataReceived;
                    process.ErrorDataReceived += OnConsoleDataErrorReceived;

                    // Start process
                    process.Start();

                    Logger.Instance.WriteDebug(
                        string.Format("(ProcessExecute) Process started at {0}", DateTimeOffset.Now));

                    // Start reading the output and error streams
                    if (!m_requestPrivilegeElevation)
                    {
                        process.BeginOutputReadLine();
                        // Both reads must begin after Start and before waiting, so that the event
                        // handlers receive lines while the process runs.
                        process.BeginErrorReadLine();
                    }

                    // Wait for the process to exit...
                    if (!process.WaitForExit(5000))
                    {
                        try
                        {
                            // Kill throws InvalidOperationException if the process has already
                            // exited in the meantime; the catch then only waits for it to finish.
                            process.Kill();
                        }
                        catch (InvalidOperationException)
                        {
                            process.WaitForExit();
                        }

                        Logger.Instance.WriteDebug(
                            string.Format("(ProcessExecute) Process timed-out at {0}.", DateTimeOffset.Now));

                        m_threadWrappedException = new TimeoutException("The process has timed out.");
                        // This marker value accompanies the TimeoutException recorded on the line
                        // above.
                        m_exitCode = int.MinValue;

                        return;
                    }

                    Logger.Instance.WriteDebug(
                        string.Format("(ProcessExecute) Process exited at {0}", DateTimeOffset.Now));

                    // The parameterless wait also lets the asynchronous output and error readers
                    // drain after the timed wait has succeeded.
                    process.WaitForExit();

                    // Detaches the handlers after the final wait, so lines that arrive before this
                    // point are captured.
                    process.OutputDataReceived -= OnConsoleDataReceived;
                    process.ErrorDataReceived -= OnConsoleDataErrorReceived;
                    m_exitCode = process.ExitCode;
                }

                // The exit code is logged in hexadecimal: 1 appears as 0x1 and -1 as 0xFFFFFFFF.
                Logger.Instance.WriteDebug(
                    string.Format(
                        "(ProcessExecute) The process '{0}' was executed and the output code was '0x{1:X}'.",
                        programName,
                        m_exitCode));
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteError(
                    string.Format("(ProcessExecute) Process thrown an exception : {0}", ex.Message));

                // The exception is kept so that Execute can wrap and rethrow it on the calling
                // thread.
                m_threadWrappedException = ex;
            }
            finally
            {
                // Signals in every case, so Execute never waits the full 6000 ms just because the
                // worker threw.
                m_wait.Set();
            }
        }
        #endregion
    }
}
