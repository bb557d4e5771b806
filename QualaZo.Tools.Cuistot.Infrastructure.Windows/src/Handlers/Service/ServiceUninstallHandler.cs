using System;
using QualaZo.Tools.Cuistot.Application.Requests.Service;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Services;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Service
{
    /// <summary>
    /// The handler responsible for performing a ServiceUninstall request.
    /// </summary>
    public class ServiceUninstallHandler : RequestHandler<ServiceUninstallRequest>
    {
        /// <summary>
        /// The logger instance.
        /// </summary>
        private readonly ILog m_log;
        /// <summary>
        /// The process service.
        /// </summary>
        private readonly IProcessService m_processService;

        public ServiceUninstallHandler(ILogger logger, IProcessService processService)
        {
            m_log = logger.GetLog(nameof(ServiceUninstallHandler));
            m_processService = processService;
        }

        protected override void Handle(ServiceUninstallRequest request)
        {
            if (string.IsNullOrEmpty(request.ServiceName))
                throw new ArgumentNullException("ServiceName", "Service name cannot be empty.");

            try
            {
                string cmd = $@"DELETE {request.ServiceName}";

                // Any exit code is valid, this will only delete the service if existing.
                m_processService.Execute("sc.exe", cmd);
            }
            catch (Exception ex)
            {
                // Log the exception but do nothing to ensure graceful uninstallation process / flow.
                m_log?.Trace($"Exception during service uninstallation: '{ex}'");
            }
        }
    }
}
