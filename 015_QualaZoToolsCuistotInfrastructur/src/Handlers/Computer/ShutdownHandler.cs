using System;
using QualaZo.Tools.Cuistot.Application.Requests.Computer;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Services;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Computer
{
    /// <summary>
    /// Asks Windows to shut the computer down after the timeout (shutdown.exe /s).
    /// </summary>
    public class ShutdownHandler : RequestHandler<ShutdownRequest>
    {
        private readonly IProcessService m_processService;

        public ShutdownHandler(IProcessService processService)
        {
            m_processService = processService;
        }

        protected override void Handle(ShutdownRequest request)
        {
            var result = m_processService.Execute("shutdown.exe", $"/s /t {request.Timeout}{(request.Force ? " /f" : string.Empty)}");
            if (result.ExitCode != 0)
                throw new Exception($"Unexpected exit code from process shutdown.exe. ExitCode: {result.ExitCode} StdOut: {result.StdOut}.");
        }
    }
}
