using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Service
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to define what dependencies a service requires on start.
    /// </summary>
    public class ServiceSetDependenciesRequest : IRequest
    {
        /// <summary>
        /// Unique name of the service to change.
        /// </summary>
        public string ServiceName { get; set; }

        /// <summary>
        /// New list of service names this service depends on.
        /// </summary>
        public string[] Dependencies { get; set; }
    }
}
