/*
 * Configures what Windows does when a service fails by running sc.exe FAILURE with optional reset
 * and command parts and a required actions part. The exit code is never checked. Any exception is
 * only traced to the log, so callers never see a failure from this handler.
 */
using System;
using QualaZo.Tools.Cuistot.Application.Requests.Service;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Services;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Service
{
    /// <summary>
    /// The handler responsible for setting failure modes for a specific service.
    /// </summary>
    public class ServiceSetFailureModesHandler : RequestHandler<ServiceSetFailureModesRequest>
    {
        private readonly IProcessService m_processService;
        private readonly ILog m_log;

        public ServiceSetFailureModesHandler(IProcessService processService, ILogger logger)
        {
            m_processService = processService;
            m_log = logger.GetLog(nameof(ServiceSetFailureModesHandler));
        }

        protected override void Handle(ServiceSetFailureModesRequest request)
        {
            try
            {
                // A blank Reset or Command drops its part entirely. Each part that is present ends
                // in a space so the pieces join without extra separators.
                string resetModifier = string.IsNullOrWhiteSpace(request.Reset) ? "" : $"reset= {request.Reset} ";
                string commandModifier = string.IsNullOrWhiteSpace(request.Command) ? "" : $@"command= ""{request.Command}"" ";
                string actionModifier = $@"actions= {request.Actions}";

                // Example: Foo, reset 86400, no command and actions restart/60000 give: FAILURE
                // Foo reset= 86400 actions= restart/60000.
                string args = $"FAILURE {request.ServiceName} {resetModifier}{commandModifier}{actionModifier}";
                m_processService.Execute("sc.exe", args);
            }
            catch (Exception ex)
            {
                // The null-conditional call skips logging when GetLog returned null; the exception
                // is swallowed either way.
                m_log?.Trace($"Exception while setting service failure modes: '{ex}'");
            }
        }
    }
}
