/*
 * Runs an external program on a background thread and blocks the caller until it finishes, times
 * out or fails, then returns its exit code. Execute stores the request in fields, starts
 * ProcessThread and waits on a ManualResetEvent that the thread sets in its finally block. The
 * thread writes the exit code, captured output or a caught exception into shared fields, which
 * Execute and GetStdOut read afterwards. Without elevation, standard output and error are
 * redirected and logged line by line. With elevation, the shell launches the program under the
 * RunAs verb and nothing is captured.
 */
using Lantedor.Deployer;
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading;

namespace Lantedor.Updater.Shared.Helpers
{
    /// <summary>
    /// Manage the executing of a process.
    /// </summary>
    public class ProcessExecute : IDisposable
    {
        #region Fields
        private string m_arguments;
        private bool m_disposed = false;
        private bool m_requestPrivilegeElevation;
        private string m_program;
        private string m_stdOut;
        private int m_exitCode;

        /// <summary>
        /// Set by the worker thread when starting or waiting on the process fails or times out;
        /// Execute rethrows it as the inner exception so the failure surfaces on the caller's
        /// thread.
        /// </summary>
        private Exception m_threadWrappedException;

        private Thread m_processThread;
        /// <summary>
        /// Signalled by ProcessThread and awaited by Execute; Dispose closes it only when no worker
        /// thread is still alive.
        /// </summary>
        private ManualResetEvent m_wait;
        private string m_workingFolder;

        #endregion Fields

        #region Public methods

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }
            if (disposing)
            {
                if (m_processThread != null && m_processThread.IsAlive)
                {
                    // Gives a still-running worker up to one second to finish, so the event is not
                    // closed while the worker may still call Set on it.
                    m_processThread.Join(1000);
                }

                if (m_wait != null && (m_processThread == null || !m_processThread.IsAlive))
                {
                    m_wait.Close();
                }
            }
            m_disposed = true;
        }
        #endregion Public methods

        #region Private methods

        private void OnConsoleDataErrorReceived(object sender, DataReceivedEventArgs e)
        {
            // Stderr lines are only logged as warnings; they are never added to the text returned
            // by GetStdOut.
            if (e == null || string.IsNullOrEmpty(e.Data))
            {
                return;
            }
            Logger.WriteLine(string.Format("(ProcessExecute) Warning: {0}.", e.Data));
        }

        private void OnConsoleDataReceived(object sender, DataReceivedEventArgs e)
        {
            // A null Data value marks the end of the redirected stream, so the captured text ends
            // with one extra empty line.
            String line = e.Data ?? string.Empty;
            Logger.WriteLine("(ProcessExecute) " + line);

            // Each line gets a CRLF ending, and the text keeps growing over every Execute call on
            // the same instance: lines "a" then "b" give "a\r\nb\r\n".
            m_stdOut += String.Format("{0}\r\n", line);
        }

        /// <summary>
        /// Execute a process based on arguments.
        /// </summary>
        /// <param name="program">The program to execute.</param>
        /// <param name="arguments">The arguments for the temp file.</param>
        /// <param name="workingFolder">The folder where to execute the process.</param>
        /// <returns>The return value of the process.</returns>
        public int Execute(string program, string arguments, string workingFolder = null, bool requestPrivilegeElevation = false)
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException("This object is disposed.");
            }

            // To avoid any complications with Impersonation Context, we new thread.
            m_program                        = program;
            m_arguments                      = arguments;
            m_workingFolder                  = workingFolder;
            m_requestPrivilegeElevation      = requestPrivilegeElevation;

            m_wait                           = new ManualResetEvent(false);

            m_processThread = new Thread(this.ProcessThread);
            m_processThread.IsBackground = true;
            m_processThread.Start();

            // Waits at most 6 seconds, one second longer than the worker's 5-second limit on the
            // process, so a timed-out run has normally signalled by then.
            m_wait.WaitOne(6000);
            if (m_threadWrappedException != null)
            {
                throw new Exception("An execution error occurred while running the process thread. Please check inner exception for more details.", m_threadWrappedException);
            }
            return m_exitCode;
        }

        public string GetStdOut()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException("This object is disposed.");
            }

            // Stays null when no line was received, as with an elevated run whose streams are not
            // redirected.
            return m_stdOut;
        }

        /// <summary>
        /// Process that is actively doing something thread wise if there is an timeout.
        /// </summary>
        private void ProcessThread()
        {
            try
            {
                string programName = Path.GetFileName(m_program);
                Logger.WriteLine(string.Format("(ProcessExecute) The process '{0}', with arguments {1}, at working directory {2}{3} will be executed.",
                    programName,
                    m_arguments ?? "<NULL>",
                    m_workingFolder ?? "<NULL>",
                m_requestPrivilegeElevation ? " with requested privileges elevation" : ""));

                // The RunAs verb of an elevation needs the shell, so an elevated process runs without redirected streams.
                ProcessStartInfo _processStartInfo = new ProcessStartInfo(m_program, m_arguments)
                {
                    UseShellExecute = m_requestPrivilegeElevation,
                    RedirectStandardOutput = !m_requestPrivilegeElevation,
                    RedirectStandardError = !m_requestPrivilegeElevation,
                    RedirectStandardInput = !m_requestPrivilegeElevation,
                    CreateNoWindow = true,
                };

                // Privilege elevation goes through the RunAs verb, which only takes effect because
                // UseShellExecute is true in this case.
                if (m_requestPrivilegeElevation)
                {
                    _processStartInfo.Verb = "RunAs";
                }
                if (m_workingFolder != null)
                {
                    _processStartInfo.WorkingDirectory = m_workingFolder;
                }

                using (Process p = new Process { StartInfo = _processStartInfo})
                {
                    p.OutputDataReceived += this.OnConsoleDataReceived;
                    p.ErrorDataReceived += this.OnConsoleDataErrorReceived;

                    p.Start();
                    Logger.WriteLine(string.Format("(ProcessExecute) Process started at {0}", DateTimeOffset.Now));
                    if (!m_requestPrivilegeElevation)
                    {
                        // Asynchronous reading can only begin after Start, and only on redirected
                        // streams, so it is skipped for elevated runs.
                        p.BeginOutputReadLine();
                        p.BeginErrorReadLine();
                    }

                    // The process gets 5 seconds to exit before it is killed.
                    if (!p.WaitForExit(5000))
                    {
                        try
                        {
                            // Kill throws InvalidOperationException if the process exits between
                            // the timeout and this call; the catch then waits for that exit.
                            p.Kill();
                        }
                        catch (InvalidOperationException)
                        {
                            // Apparently race condition... ignore this, wait again.
                            p.WaitForExit();
                        }
                        Logger.WriteLine(string.Format("(ProcessExecute) Process timed-out at {0}.", DateTimeOffset.Now));
                        m_threadWrappedException = new TimeoutException("The process has timed out.");
                        // int.MinValue marks a timed-out run, and Execute throws the
                        // TimeoutException instead of returning it.
                        m_exitCode = int.MinValue;
                        return;
                    }

                    Logger.WriteLine(string.Format("(ProcessExecute) Process exited at {0}", DateTimeOffset.Now));

                    // With timeout request, wait must be called first before reading ExitCode for MONO support.
                    p.WaitForExit();
                    // Handlers are detached after the final wait, once all redirected output has
                    // been delivered, and before the exit code is read.
                    p.OutputDataReceived -= this.OnConsoleDataReceived;
                    p.ErrorDataReceived -= this.OnConsoleDataErrorReceived;
                    m_exitCode = p.ExitCode;
                }

                Logger.WriteLine(string.Format("(ProcessExecute) The process '{0}' was executed and the output code was '0x{1:X}'.", programName, m_exitCode));
            }
            catch (Exception e)
            {
                Logger.WriteLine(string.Format("(ProcessExecute) Process thrown an exception : {0}", e.Message));
                m_threadWrappedException = e;
            }
            finally
            {
                // Signalled in finally so Execute wakes on success, timeout and exception alike.
                m_wait.Set();
            }
        }

        #endregion Private methods
    }
}
