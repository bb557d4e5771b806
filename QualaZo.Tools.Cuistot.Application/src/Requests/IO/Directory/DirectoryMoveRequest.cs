using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.IO.Directory
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to move a directory.
    /// </summary>
    public class DirectoryMoveRequest : IRequest
    {
        /// <summary>
        /// Source location to move.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Destination location where to move the files.
        /// </summary>
        public string Destination { get; set; }
    }
}
