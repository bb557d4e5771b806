using QualaZo.Tools.Cuistot.Application.Enumerations;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Service
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to set how a service starts.
    /// </summary>
    public class ServiceSetAutomaticStartModeRequest : IRequest
    {
        /// <summary>
        /// Unique name of the service to change.
        /// </summary>
        public string ServiceName { get; set; }

        /// <summary>
        /// Select how a specified service will start initiate (automatic, manual, etc.)
        /// </summary>
        public StartMode Mode { get; set; }
    }
}
