using QualaZo.Tools.Cuistot.Application.Models.Process;
using QualaZo.Tools.Cuistot.Application.Services;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Helpers;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Interops;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Services
{
    /// <summary>
    /// Executes a given program/command using Windows API.
    /// </summary>
    public class ProcessService : IProcessService
    {
        /// <summary>
        /// The Logger instance.
        /// </summary>
        private readonly ILogger m_logger;

        /// <summary>
        /// Default constructor.
        /// <para/>
        /// When a program is executed directly (being not included in based library project), a
        /// NullLogger implementation can be simply passed to this constructor.
        /// </summary>
        /// <param name="logger">The ILogger implementation instance.</param>
        public ProcessService(ILogger logger)
        {
            m_logger = logger;
        }

        /// <inheritdoc />
        public ProcessOperationResult Execute(string program, string arguments, string workingFolder = null, bool requestPrivilegeElevation = false)
        {
            using (var proc = new ProcessExecutionManager(m_logger))
            {
                return new ProcessOperationResult(proc.Execute(program, arguments, workingFolder, requestPrivilegeElevation), proc.GetStdOut());
            }            
        }
    }
}
