using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.IO.File
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to create a file.
    /// </summary>
    public class FileCreateRequest : IRequest
    {
        /// <summary>
        /// Full path of the new file to create.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Pre-allocate space for this amount of bytes on disk.
        /// </summary>
        public long AllocateSpace { get; set; }
    }
}
