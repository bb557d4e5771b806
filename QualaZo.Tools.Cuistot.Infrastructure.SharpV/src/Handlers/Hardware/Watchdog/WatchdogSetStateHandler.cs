/*
 * Sets the watchdog enable flag through a HAL client created for this request. The client is
 * connected with a 500 timeout, written to, and then disposed when the using block ends.
 */
using QualaZo.Tools.Cuistot.Application.Sharp.Requests.Hardware;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Infrastructure.SharpV.Interfaces;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.SharpV.Handlers.Hardware.Watchdog;

public class WatchdogSetStateHandler : RequestHandler<WatchdogStateSetRequest>
{
    private readonly IHalClientFactory m_clientFactory = null;

    public WatchdogSetStateHandler(IHalClientFactory clientFactory)
    {
        m_clientFactory = clientFactory;
    }

    protected override void Handle(WatchdogStateSetRequest request)
    {
        using (var client = m_clientFactory.Create())
        {
            // A failed connect throws before the write, so the watchdog keeps its current state
            // and the caller gets the exception.
            client.Connect(500);
            client.SetEnableWatchdog(request.State);
        }
    }
}
