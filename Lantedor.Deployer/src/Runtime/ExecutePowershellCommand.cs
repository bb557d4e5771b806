/*
 * Runs powershell.exe with the given arguments and no window; output receives only standard error.
 * The call succeeds only on exit code 0 with empty standard error, so a script that writes any
 * error text fails even when it exits with 0.
 */
using System.Diagnostics;

namespace Lantedor.Deployer.Runtime
{
    public static class ExecutePowershellCommand
    {
        public static bool Run(string args, out string output)
        {
            var psi = new ProcessStartInfo("powershell.exe");
            psi.Arguments = args;
            psi.RedirectStandardError = true;
            psi.RedirectStandardOutput = true;
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            using (var process = new Process() { StartInfo = psi })
            {
                process.Start();
                process.BeginOutputReadLine();
                // Reading standard error to its end before waiting keeps the process from stalling on
                // a full error pipe, and standard output is drained asynchronously and discarded.
                output = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode == 0 && string.IsNullOrEmpty(output);
            }
        }
    }
}
