using QualaZo.Tools.Cuistot.Application.Enumerations;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Service
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to retrieve the currently configured start mode on a specified service.
    /// </summary>
    public class ServiceGetAutomaticStartModeRequest : IRequest<StartMode>
    {

        /// <summary>
        /// Unique name of the service to look into.
        /// </summary>
        public string ServiceName { get; set; }
    }
}
