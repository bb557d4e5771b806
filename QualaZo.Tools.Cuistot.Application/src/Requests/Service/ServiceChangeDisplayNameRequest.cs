using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Service
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to change the service display name.
    /// </summary>
    public class ServiceChangeDisplayNameRequest : IRequest
    {
        /// <summary>
        /// Unique name of the service to alter.
        /// </summary>
        public string ServiceName { get; set; }

        /// <summary>
        /// New display name to set to this service.
        /// </summary>
        public string NewDisplayName { get; set; }
    }
}
