using QualaZo.Tools.Cuistot.Application.Models.Process;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Services
{
    /// <summary>
    /// Runs a program to its end and returns its exit code and standard output.
    /// </summary>
    public interface IProcessService
    {
        ProcessOperationResult Execute(string program, string arguments, string workingFolder = null, bool requestPrivilegeElevation = false);
    }
}
