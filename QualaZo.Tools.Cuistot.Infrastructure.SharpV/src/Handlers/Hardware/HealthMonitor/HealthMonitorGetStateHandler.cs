/*
 * Answers a health-monitor state query by creating a HAL client for this one request, connecting
 * with a 500 timeout and returning the flag the client reports.
 */
using QualaZo.Tools.Cuistot.Application.Sharp.Requests.Hardware;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Infrastructure.SharpV.Interfaces;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.SharpV.Handlers.Hardware.HealthMonitor;

public class HealthMonitorGetStateHandler : RequestHandler<HealthMonitorGetStateRequest, bool>
{
    private readonly IHalClientFactory m_clientFactory = null;

    public HealthMonitorGetStateHandler(IHalClientFactory clientFactory)
    {
        m_clientFactory = clientFactory;
    }

    protected override bool Handle(HealthMonitorGetStateRequest request)
    {
        using (var client = m_clientFactory.Create())
        {
            // Nothing is caught here, so a failed connect or read throws to the sender, and the
            // using block still disposes the client.
            client.Connect(500);
            return client.GetEnableHealthMonitor();
        }
    }
}
