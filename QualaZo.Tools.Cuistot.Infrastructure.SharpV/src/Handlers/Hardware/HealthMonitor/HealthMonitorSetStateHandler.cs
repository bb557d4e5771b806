/*
 * Applies the requested health-monitor state through a HAL client created for this request. The
 * client is connected with a 500 timeout, written to, and then disposed when the using block ends.
 */
using QualaZo.Tools.Cuistot.Application.Sharp.Requests.Hardware;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Infrastructure.SharpV.Interfaces;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.SharpV.Handlers.Hardware.HealthMonitor;

public class HealthMonitorSetStateHandler : RequestHandler<HealthMonitorSetStateRequest>
{
    private readonly IHalClientFactory m_clientFactory = null;

    public HealthMonitorSetStateHandler(IHalClientFactory clientFactory)
    {
        m_clientFactory = clientFactory;
    }

    protected override void Handle(HealthMonitorSetStateRequest request)
    {
        using (var client = m_clientFactory.Create())
        {
            // A failed connect throws before the write, so the state is left unchanged and the
            // caller gets the exception.
            client.Connect(500);
            client.SetEnableHealthMonitor(request.State);
        }
    }
}
