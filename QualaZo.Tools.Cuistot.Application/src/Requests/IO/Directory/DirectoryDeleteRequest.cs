using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.IO.Directory
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to delete a directory.
    /// </summary>
    public class DirectoryDeleteRequest : IRequest
    {
        /// <summary>
        /// Full path to directory to delete.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Also remove all files and folders within this directory.
        /// </summary>
        public bool Recursive { get; set; } = true;
    }
}
