using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Computer
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to shutdown the computer.
    /// </summary>
    public class ShutdownRequest : IRequest
    {
        /// <summary>
        /// Additional arguments to pass to the shutdown exe, if desired.
        /// </summary>
        public string[] arguments { get; set; }

        /// <summary>
        /// True to kill all processes. For this to work the user account must be a member of the 'Administrators' group.
        /// </summary>
        public bool Force { get; set; }

        /// <summary>
        /// Duration in seconds to wait before forcing the computer to shutdown.
        /// The option <see cref="Force"/> has priority over this.
        /// </summary>
        public int Timeout { get; set; }
    }
}
