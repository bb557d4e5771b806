using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Service
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to set a service as running or stopped.
    /// </summary>
    public class ServiceSetStatusRequest : IRequest
    {
        /// <summary>
        /// Unique name of the service to change.
        /// </summary>
        public string ServiceName { get; set; }

        /// <summary>
        /// Specify how the service should be configured; True for Running and False for Stopped.
        /// </summary>
        public bool WantRunning { get; set; }

        /// <summary>
        /// Timeout in seconds before a service state transition operation is aborted.
        /// </summary>
        public int ServiceTimeoutSeconds { get; set; }
    }
}
