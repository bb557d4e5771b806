using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Computer
{
    /// <summary>
    /// Request to change the network name of the current computer.
    /// </summary>
    public class SetComputerNameRequest : IRequest<bool>
    {
        /// <summary>
        /// New network name to set to this computer.
        /// </summary>
        public string NewName { get; set; }
    }
}
