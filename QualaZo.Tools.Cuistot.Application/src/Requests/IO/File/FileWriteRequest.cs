using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.IO.File
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to write content to a file.
    /// </summary>
    public class FileWriteRequest : IRequest
    {
        /// <summary>
        /// Path to the file to write.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Content to write to the file.
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// Append to existing file, false to create a new file (overwrite).
        /// </summary>
        public bool Append { get; set; }
    }
}
