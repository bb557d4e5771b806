/*
 * Runs a program through a fresh ProcessExecutionManager and returns what Execute yields together
 * with the captured standard output.
 */
using QualaZo.Tools.Cuistot.Application.Models.Process;
using QualaZo.Tools.Cuistot.Application.Requests.Process;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Helpers;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Process
{
    public class ProcessExecuteHandler : RequestHandler<ProcessExecuteRequest, ProcessOperationResult>
    {
        private readonly ILogger m_logger;

        public ProcessExecuteHandler(ILogger logger)
        {
            m_logger = logger;
        }

        protected override ProcessOperationResult Handle(ProcessExecuteRequest request)
        {
            using (var execManager = new ProcessExecutionManager(m_logger))
            {
                // Arguments are evaluated left to right, so Execute runs before GetStdOut reads
                // its output. The manager is disposed only after the result is built.
                return new ProcessOperationResult(
                    execManager.Execute(request.Program, request.Arguments, request.WorkingFolder, request.RequestPrivilegeElevation),
                    execManager.GetStdOut());
            }
        }
    }
}
