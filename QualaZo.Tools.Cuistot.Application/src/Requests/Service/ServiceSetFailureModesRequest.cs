using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Service
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to specify what action to take when the service fails;
    /// </summary>
    public class ServiceSetFailureModesRequest : IRequest
    {
        /// <summary>
        /// Unique name of the service to look into.
        /// </summary>
        public string ServiceName { get; set; }

        /// <summary>
        /// Time in seconds to wait before resetting the failure mode count to 0.
        /// </summary>
        public string Reset { get; set; }

        /// <summary>
        /// Command to run when on service crash. This can include environment variables.
        /// </summary>
        public string Command { get; set; }

        /// <summary>
        /// Slash separated list of all actions to take.
        /// <example>
        /// restart/5000/reboot/10000 means restart the service 5 seconds after failing,
        /// then reboot the machine 10 seconds after failing again.
        /// </example>
        /// </summary>
        public string Actions { get; set; }
    }
}
