using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Sharp.Requests.Hardware
{
    /// <summary>
    /// Get the current state of the Update LED of the QualaZo device.
    /// </summary>
    public class UpdateLedGetStateRequest : IRequest<bool>
    {
    }
}
