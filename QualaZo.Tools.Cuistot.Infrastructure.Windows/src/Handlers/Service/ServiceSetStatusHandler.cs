/*
 * Brings a service to the running or stopped state with ServiceController, as chosen by
 * WantRunning, and traces the transition. It first waits out a pending transition in the same
 * direction. It then starts or stops the service only if it is not already in the target state.
 * Each wait lasts up to ServiceTimeoutSeconds.
 */
using System;
using System.ServiceProcess;
using QualaZo.Tools.Cuistot.Application.Requests.Service;
using QualaZo.Tools.Cuistot.Common.Logging;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Service
{
    /// <summary>
    /// The handler responsible for starting/stopping a service.
    /// </summary>
    public class ServiceSetStatusHandler : RequestHandler<ServiceSetStatusRequest>
    {
        private readonly ILog m_log;

        public ServiceSetStatusHandler(ILogger logger)
        {
            m_log = logger.GetLog(nameof(ServiceSetStatusHandler));
        }

        protected override void Handle(ServiceSetStatusRequest request)
        {
            using (var service = new ServiceController(request.ServiceName))
            {
                // Waiting for a start or stop already in progress avoids issuing a second Start or
                // Stop while the first is still underway.
                if(service.Status == (request.WantRunning ? ServiceControllerStatus.StartPending : ServiceControllerStatus.StopPending))
                    service.WaitForStatus(request.WantRunning ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(request.ServiceTimeoutSeconds));

                // WaitForStatus refreshes the cached Status, so this check sees the state reached
                // after any wait above.
                if (service.Status != (request.WantRunning ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped))
                {
                    // Only traced when an actual start or stop is issued; the final trace runs in
                    // both cases.
                    m_log?.Trace($"{(request.WantRunning ? "Starting" : "Stopping")} {request.ServiceName}");
                    if(request.WantRunning)
                        service.Start();
                    else
                        service.Stop();

                    // WaitForStatus throws System.ServiceProcess.TimeoutException if the target
                    // state is not reached in time, so the trace below is only reached once it is.
                    service.WaitForStatus(request.WantRunning ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(request.ServiceTimeoutSeconds));
                }

                m_log?.Trace($"{request.ServiceName} is now {(request.WantRunning ? "running" : "stopped")}");
            }
        }
    }
}
