/*
 * Force-kills processes by image name by running taskkill.exe through a ProcessExecutionManager,
 * returning its result and standard output.
 */
using QualaZo.Tools.Cuistot.Application.Models.Process;
using QualaZo.Tools.Cuistot.Application.Requests.Process;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Helpers;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Process
{
    public class ProcessKillHandler : RequestHandler<ProcessKillRequest, ProcessOperationResult>
    {
        private readonly ILogger m_logger;

        public ProcessKillHandler(ILogger logger)
        {
            m_logger = logger;
        }

        protected override ProcessOperationResult Handle(ProcessKillRequest request)
        {
            // Quotes are stripped so the name cannot end the quoted /IM argument early: "app.exe"
            // becomes /F /IM "app.exe". A null name gives /IM "".
            var imageName = request.ImageName?.Replace("\"", string.Empty);
            var arguments = $"/F /IM \"{imageName}\"";

            using (var execManager = new ProcessExecutionManager(m_logger))
            {
                return new ProcessOperationResult(
                    execManager.Execute("taskkill.exe", arguments),
                    execManager.GetStdOut());
            }
        }
    }
}
