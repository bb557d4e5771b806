using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Service
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to change the service description.
    /// </summary>
    public class ServiceChangeDescriptionRequest : IRequest
    {
        /// <summary>
        /// Unique name of the service to alter.
        /// </summary>
        public string ServiceName { get; set; }

        /// <summary>
        /// New description to set to this service.
        /// </summary>
        public string NewDescription { get; set; }
    }
}
