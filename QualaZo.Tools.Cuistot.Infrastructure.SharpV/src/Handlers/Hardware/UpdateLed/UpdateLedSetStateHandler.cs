/*
 * Writes the requested status-LED update mode through a HAL client created for this request. The
 * client is connected with a 500 timeout, written to, and then disposed when the using block ends.
 */
using QualaZo.Tools.Cuistot.Application.Sharp.Requests.Hardware;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Infrastructure.SharpV.Interfaces;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.SharpV.Handlers.Hardware.UpdateLed;

public class UpdateLedSetStateHandler : RequestHandler<UpdateLedSetStateRequest>
{
    private readonly IHalClientFactory m_clientFactory = null;

    public UpdateLedSetStateHandler(IHalClientFactory clientFactory)
    {
        m_clientFactory = clientFactory;
    }

    protected override void Handle(UpdateLedSetStateRequest request)
    {
        using (var client = m_clientFactory.Create())
        {
            // A failed connect throws before the write, so the mode stays as it was and the caller
            // sees the exception.
            client.Connect(500);
            client.SetStatusLedUpdateMode(request.State);
        }
    }
}
