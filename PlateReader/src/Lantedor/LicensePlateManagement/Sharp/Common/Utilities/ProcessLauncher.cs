using System.Diagnostics;
using System.Text;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities
{
    /// <summary>
    /// Runs a command line program to its end (w32tm for the time synchronization), collecting
    /// what it writes on its standard output and error into <c>output</c>, and gives its exit code.
    /// </summary>
    public static class ProcessLauncher
    {
        public static int Start(string fileName, string arguments, StringBuilder output)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using (var process = new Process { StartInfo = startInfo })
            {
                var sync = new object();
                DataReceivedEventHandler append = (sender, e) =>
                {
                    if (e.Data != null && output != null)
                    {
                        lock (sync)
                        {
                            output.AppendLine(e.Data);
                        }
                    }
                };
                process.OutputDataReceived += append;
                process.ErrorDataReceived += append;

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();

                return process.ExitCode;
            }
        }
    }
}
