using QualaZo.Tools.Cuistot.Application.Models.Process;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Process
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to execute a program.
    /// </summary>
    public class ProcessExecuteRequest : IRequest<ProcessOperationResult>
    {
        /// <summary>
        /// Full or relative path to the program to execute.
        /// </summary>
        public string Program { get; set; }

        /// <summary>
        /// Arguments to provide to the program, if needed.
        /// </summary>
        public string Arguments { get; set; }

        /// <summary>
        /// All relative paths provided in <see cref="Program"/> will be based upon this.
        /// </summary>
        public string WorkingFolder { get; set; }

        /// <summary>
        /// To run program with elevated privileges, Windows UAC will be asked to pop up.
        /// </summary>
        public bool RequestPrivilegeElevation { get; set; }
    }
}
