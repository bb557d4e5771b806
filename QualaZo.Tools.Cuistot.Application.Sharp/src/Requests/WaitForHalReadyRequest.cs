using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Sharp.Requests
{
    /// <summary>
    /// Represent an instruction to wait for the HAL service to be ready.
    /// </summary>
    public class WaitForHalReadyRequest : IRequest<bool>
    {
        /// <summary>
        /// Represent a vector that indicate the number of seconds to be waited before giving up.
        /// </summary>
        public int Timeout { get; set; }
    }
}
