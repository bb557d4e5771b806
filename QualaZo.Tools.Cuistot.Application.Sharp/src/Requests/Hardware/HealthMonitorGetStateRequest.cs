using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Sharp.Requests.Hardware
{
    /// <summary>
    /// Get the current state of the Health Monitor of the QualaZo device.
    /// </summary>
    public class HealthMonitorGetStateRequest : IRequest<bool>
    {
    }
}
