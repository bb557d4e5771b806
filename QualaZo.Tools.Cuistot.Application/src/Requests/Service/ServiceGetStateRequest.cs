using QualaZo.Tools.Cuistot.Application.Enumerations;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Service
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to retrieve the service state (running, stopped, etc.)
    /// </summary>
    public class ServiceGetStateRequest : IRequest<ServiceState>
    {
        /// <summary>
        /// Unique name of the service to look into.
        /// </summary>
        public string ServiceName { get; set; }
    }
}
