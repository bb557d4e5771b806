using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Sharp.Requests.Hardware
{
    /// <summary>
    /// Set the state of the Update LED of the QualaZo device.
    /// </summary>
    public class UpdateLedSetStateRequest : IRequest
    {
        /// <summary>
        /// Represent the options for the <see cref="UpdateLedSetStateRequest"/>.
        /// </summary>
        public bool State
        {
            get; set;
        }
    }
}
