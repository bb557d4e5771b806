using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Process
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to kill a running program.
    /// </summary>
    public class ProcessKillRequest : IRequest<QualaZo.Tools.Cuistot.Application.Models.Process.ProcessOperationResult>
    {
        /// <summary>
        /// Name of the process to kill. Caution: Active sessions may contain multiple processes with the same name.
        /// </summary>
        public string ImageName { get; set; }
    }
}
