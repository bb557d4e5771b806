using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Service
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to uninstall a service.
    /// </summary>
    public class ServiceUninstallRequest : IRequest
    {
        /// <summary>
        /// Unique name of the service to uninstall.
        /// </summary>
        public string ServiceName { get; set; }
    }
}
