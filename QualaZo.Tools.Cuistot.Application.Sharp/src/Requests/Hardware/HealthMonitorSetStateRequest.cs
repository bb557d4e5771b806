using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Sharp.Requests.Hardware
{
    /// <summary>
    /// Set the state of the Health Monitor of the QualaZo device.
    /// </summary>
    public class HealthMonitorSetStateRequest : IRequest
    {
        /// <summary>
        /// Represent the options for the <see cref="HealthMonitorSetStateRequest"/>.
        /// </summary>
        public bool State
        {
            get; set;
        }
    }
}
