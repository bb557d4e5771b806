using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Sharp.Requests.Hardware
{
    /// <summary>
    /// Set the state of the Watchdog of the QualaZo device.
    /// </summary>
    public class WatchdogStateSetRequest : IRequest
    {
        /// <summary>
        /// Represent the options for the <see cref="WatchdogStateSetRequest"/>.
        /// </summary>
        public bool State
        {
            get; set;
        }
    }
}
