using QualaZo.Tools.Cuistot.Application.Enumerations;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Service
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to install a service.
    /// </summary>
    public class ServiceInstallRequest : IRequest
    {
        /// <summary>
        /// Unique name of the service to install.
        /// </summary>
        public string ServiceName { get; set; }

        /// <summary>
        /// Full path of the executable of the service.
        /// </summary>
        public string ServiceExecutablePath { get; set; }

        /// <summary>
        /// Determine how the service will start up.
        /// </summary>
        public StartMode StartMode { get; set; }

        /// <summary>
        /// Friendly name of the service to display in Service Manager.
        /// </summary>
        public string ServiceDisplayName { get; set; }
    }
}
