/*
 * Immutable pair of an exit code and standard output text, set once in the constructor and read by
 * instructions that inspect process results.
 */
namespace QualaZo.Tools.Cuistot.Application.Models.Process
{
    public class ProcessOperationResult
    {
        public int ExitCode { get; }
        public string StdOut { get; }

        public ProcessOperationResult(int exitCode, string stdOut)
        {
            ExitCode = exitCode;
            StdOut = stdOut;
        }
    }
}
