/*
 * Answers a watchdog state query by creating a HAL client for this one request, connecting with a
 * 500 timeout and returning the enable flag it reads.
 */
using QualaZo.Tools.Cuistot.Application.Sharp.Requests.Hardware;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Infrastructure.SharpV.Interfaces;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.SharpV.Handlers.Hardware.Watchdog;

public class WatchdogGetStateHandler : RequestHandler<WatchdogGetStateRequest, bool>
{
    private readonly IHalClientFactory m_clientFactory = null;

    public WatchdogGetStateHandler(IHalClientFactory clientFactory)
    {
        m_clientFactory = clientFactory;
    }

    protected override bool Handle(WatchdogGetStateRequest request)
    {
        using (var client = m_clientFactory.Create())
        {
            // Nothing is caught here, so a failed connect or read reaches the sender, and the
            // client is still disposed.
            client.Connect(500);
            return client.GetEnableWatchdog();
        }
    }
}
