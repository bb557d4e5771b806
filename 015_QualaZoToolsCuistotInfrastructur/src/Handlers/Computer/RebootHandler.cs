using System;
using QualaZo.Tools.Cuistot.Application.Requests.Computer;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Services;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Computer
{
    /// <summary>
    /// Asks Windows to restart the computer after the timeout (shutdown.exe /r).
    /// </summary>
    public class RebootHandler : RequestHandler<RebootRequest>
    {
        private readonly IProcessService m_processService;

        public RebootHandler(IProcessService processService)
        {
            m_processService = processService;
        }

        protected override void Handle(RebootRequest request)
        {
            var result = m_processService.Execute("shutdown.exe", $"/r /t {request.Timeout}{(request.Force ? " /f" : string.Empty)}");
            if (result.ExitCode != 0)
                throw new Exception($"Unexpected exit code from process shutdown.exe. ExitCode: {result.ExitCode} StdOut: {result.StdOut}.");
        }
    }
}
