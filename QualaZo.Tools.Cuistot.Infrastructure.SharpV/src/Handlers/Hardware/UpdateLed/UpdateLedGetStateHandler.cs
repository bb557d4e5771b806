/*
 * Answers a status-LED update-mode query by creating a HAL client for this one request, connecting
 * with a 500 timeout and returning the mode flag it reads.
 */
using QualaZo.Tools.Cuistot.Application.Sharp.Requests.Hardware;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Infrastructure.SharpV.Interfaces;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.SharpV.Handlers.Hardware.UpdateLed;

public class UpdateLedGetStateHandler : RequestHandler<UpdateLedGetStateRequest, bool>
{
    private readonly IHalClientFactory m_clientFactory = null;

    public UpdateLedGetStateHandler(IHalClientFactory clientFactory)
    {
        m_clientFactory = clientFactory;
    }

    protected override bool Handle(UpdateLedGetStateRequest request)
    {
        using (var client = m_clientFactory.Create())
        {
            // Nothing is caught here, so a failed connect or read reaches the sender, and the
            // using block still disposes the client.
            client.Connect(500);
            return client.GetStatusLedUpdateMode();
        }
    }
}
