using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.IO.File
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to delete a file.
    /// </summary>
    public class FileDeleteRequest : IRequest
    {
        /// <summary>
        /// Path to the file to delete.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Do not return an error if the specified file doesn't exist.
        /// </summary>
        public bool IgnoreIfNotExist { get; set; }
    }
}
