using System;
using System.Threading;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Requests.Computer;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Services;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Computer
{
    /// <summary>
    /// Asks Windows to restart (shutdown.exe /r) or to shut down (shutdown.exe /s) the computer after the timeout.
    /// </summary>
    public class ShutdownHandler : IRequestHandler<RebootRequest>, IRequestHandler<ShutdownRequest>
    {
        private readonly IProcessService m_processService;

        public ShutdownHandler(IProcessService processService)
        {
            m_processService = processService;
        }

        public Task<Unit> Handle(RebootRequest request, CancellationToken cancellationToken)
        {
            return Shutdown("/r", request.Timeout, request.Force);
        }

        public Task<Unit> Handle(ShutdownRequest request, CancellationToken cancellationToken)
        {
            return Shutdown("/s", request.Timeout, request.Force);
        }

        private Task<Unit> Shutdown(string mode, int timeout, bool force)
        {
            var result = m_processService.Execute("shutdown.exe", $"{mode} /t {timeout}{(force ? " /f" : string.Empty)}");
            if (result.ExitCode != 0)
                throw new Exception($"Unexpected exit code from process shutdown.exe. ExitCode: {result.ExitCode} StdOut: {result.StdOut}.");

            return Unit.Task;
        }
    }
}
