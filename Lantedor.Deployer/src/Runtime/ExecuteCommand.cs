/*
 * Runs a program with no window, collects its standard error into output, and reports success only
 * when the exit code is 0 and nothing was written to standard error.
 */
using System.Diagnostics;

namespace Lantedor.Deployer.Runtime
{
    public static class ExecuteCommand
    {
        public static bool Run(string commandLine, string args, out string output, int timeout = 60000)
        {
            var psi = new ProcessStartInfo(commandLine);
            psi.Arguments = args;
            psi.RedirectStandardError = true;
            psi.RedirectStandardOutput = true;
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            using (var process = new Process() { StartInfo = psi })
            {
                process.Start();
                // Standard output is read asynchronously with no handler, so its text is discarded.
                process.BeginOutputReadLine();
                var error = process.StandardError.ReadToEndAsync();
                // The timeout is in milliseconds and defaults to 60000; standard error is read
                // while waiting, and both the exit and the read are bounded by it.
                if (!process.WaitForExit(timeout) || !error.Wait(timeout))
                {
                    output = string.Empty;
                    return false;
                }
                output = error.Result;
                return process.ExitCode == 0 && string.IsNullOrEmpty(output);
            }
        }
    }
}
