using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Sharp.Requests.Hardware
{
    /// <summary>
    /// Get the current state of the Watchdog of the QualaZo device.
    /// </summary>
    public class WatchdogGetStateRequest : IRequest<bool>
    {
    }
}
