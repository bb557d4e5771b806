/*
 * Runs an external program on a worker thread and blocks the caller until the program finishes
 * and returns its exit code; when the timeout passes first, it throws a TimeoutException.
 * Execute copies its arguments into fields, opens
 * a log named after the program file, creates a reset event and starts ProcessThread. The worker
 * launches the process with redirected streams. It logs each output line as trace and each
 * non-blank error line as a warning, and appends output lines to the text that GetStdOut returns.
 * The worker always signals the event, and any exception it catches is stored for Execute to
 * rethrow wrapped. Both threads read and write the same fields, and each Execute call overwrites
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using QualaZo.Tools.Cuistot.Common.Logging;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Helpers
{
    internal class ProcessExecutionManager
        : IDisposable
    {
        #region Fields

        private readonly ILogger m_logger;
        private string m_arguments;
        private bool m_disposed;
        private int m_exitCode;
        private ILog m_processLog;

        private Thread m_processThread;
        private string m_program;
        private bool m_requestPrivilegeElevation;
        private string m_stdOut;
        
        /// <summary>
        /// Created unsignaled by each Execute call and set by the worker in its finally block, so
        /// the caller waits on it rather than on the thread.
        /// </summary>
        private ManualResetEvent m_wait;
        private string m_workingFolder;
        /// <summary>
        /// Cleared by each Execute call and set by the worker's catch block; Execute checks it after
        /// waiting to move the worker's failure onto the calling thread.
        /// </summary>
        private Exception m_threadWrappedException;

        #endregion

        #region Constructor

        public ProcessExecutionManager(ILogger logger)
        {
            m_logger = logger;
            // Execute waits at most this long for the worker to signal before it throws a TimeoutException.
            TimeOut = TimeSpan.FromHours(1);
        }

        public TimeSpan TimeOut { get; set; }

        #endregion

        #region Methods

        /// <summary>
        ///     Dispose implementation.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     Dispose implementation.
        /// </summary>
        /// <param name="disposing">
        ///     Indicates if the object must be disposed or not.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // Check if the object is already disposed.
            if (m_disposed) return;

            if (disposing)
            {
                // Dispose the manage resources.
                m_wait?.Close();

                // Waits at most one second for a running worker. The thread is a background
                // thread, so it does not keep the application alive.
                if (m_processThread != null && m_processThread.IsAlive) m_processThread.Join(1000);
            }

            // All our resources are now dispose...
            m_disposed = true;
        }

        private void OnConsoleDataErrorReceived(object sender, DataReceivedEventArgs e)
        {
            // When the error stream closes, a null line arrives. That line and blank lines are
            // dropped, so only real text becomes a warning.
            if (string.IsNullOrWhiteSpace(e?.Data))
                return;

            m_processLog.Warning($"Warning: {e.Data}.");
        }

        private void OnConsoleDataReceived(object sender, DataReceivedEventArgs e)
        {
            // The final null line, sent when the stream closes, becomes an empty string and still
            // adds a newline. Output lines "a" and "b" give "a", newline, "b", newline, newline.
            var dataOutput = e.Data ?? string.Empty;

            m_processLog.Trace(dataOutput);

            m_stdOut += $"{dataOutput}{Environment.NewLine}";
        }

        public int Execute(string program, string arguments, string workingFolder = null, bool requestPrivilegeElevation = false)
        {
            if (m_disposed)
                throw new ObjectDisposedException("This object is disposed.");

            m_program = program;
            m_arguments = arguments;
            m_workingFolder = workingFolder;
            m_requestPrivilegeElevation = requestPrivilegeElevation;
            m_stdOut = null;
            m_threadWrappedException = null;

            var fileName = Path.GetFileName(program);
            m_processLog = m_logger.GetLog($"Process-{fileName}");
            m_wait = new ManualResetEvent(false);

            m_processThread = new Thread(ProcessThread)
            {
                IsBackground = true
            };

            m_processThread.Start();

            // If the timeout passes first, the worker keeps running and Execute throws a
            // TimeoutException instead of returning an exit code.
            if (!m_wait.WaitOne(TimeOut))
                throw new TimeoutException($"The process '{fileName}' did not finish within {TimeOut}.");

            // The worker's exception becomes the inner exception, so its stack trace is kept.
            if (m_threadWrappedException != null)
                throw new Exception("An execution error occurred while running the process thread. Please check inner exception for more details.", m_threadWrappedException);

            return m_exitCode;
        }

        public string GetStdOut()
        {
            if (m_disposed)
                throw new ObjectDisposedException("This object is disposed.");

            return m_stdOut;
        }

        /// <summary>
        ///     Method that executes the configured program and captures its output.
        /// </summary>
        private void ProcessThread()
        {
            // ExitCode is captured here before the run, so it holds the previous value until it is
            // replaced after the process exits.
            var logParameters = new Dictionary<string, object>
            {
                {"Program", m_program},
                {"Arguments", m_arguments ?? "<NULL>"},
                {"WorkingFolder", m_workingFolder ?? "<NULL>"},
                {"RequestPrivilegeElevation", m_requestPrivilegeElevation},
                {"ExitCode", m_exitCode}
            };

            try
            {
                var fileName = Path.GetFileName(m_program);
                m_processLog.Trace($"The process '{fileName}' will be executed.", logParameters);

                // Setup the process info
                var processStartInfo = new ProcessStartInfo(m_program, m_arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    CreateNoWindow = true,
                };

                if (m_requestPrivilegeElevation)
                    processStartInfo.Verb = "RunAs";

                // With no folder given, the default working directory from ProcessStartInfo
                // applies.
                if (m_workingFolder != null)
                    processStartInfo.WorkingDirectory = m_workingFolder;

                using (var process = new Process {StartInfo = processStartInfo})
                {
                    // Attach console display
                    process.OutputDataReceived += OnConsoleDataReceived;
                    process.ErrorDataReceived += OnConsoleDataErrorReceived;

                    process.Start();

                    m_processLog.Trace($"Process started at {DateTimeOffset.Now}", logParameters);

                    // The asynchronous reads can only start after Start. Draining both pipes keeps
                    // the child from blocking on a full pipe while WaitForExit waits.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();

                    m_processLog.Trace($"Process exited at {DateTimeOffset.Now}", logParameters);

                    process.OutputDataReceived -= OnConsoleDataReceived;
                    process.ErrorDataReceived -= OnConsoleDataErrorReceived;

                    // Get the exit code.
                    m_exitCode = process.ExitCode;
                }

                logParameters["ExitCode"] = m_exitCode;
                // The X format writes the code in hexadecimal: 255 logs as '0xFF' and -1 as
                // '0xFFFFFFFF'.
                m_processLog.Trace($"The process '{fileName}' was executed and the output code was '0x{m_exitCode:X}'.", logParameters);
            }
            catch (Exception e)
            {
                m_processLog.Error(
	                $"{DateTimeOffset.Now} \n Process thrown an exception : {e.Message}",
	                e, logParameters);

                m_threadWrappedException = e;
            }
            finally
            {
                // Runs on success and on failure alike, so Execute is released before the timeout
                // whenever the worker finishes.
                try { m_wait.Set(); } catch (ObjectDisposedException) { }
            }
        }

        #endregion
    }
}
