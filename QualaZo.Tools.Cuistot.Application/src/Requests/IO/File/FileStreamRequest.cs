using System.IO;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.IO.File
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to create a file stream.
    /// </summary>
    public class FileStreamRequest : IRequest<FileStream>
    {
        /// <summary>
        /// Append to the end of the file, unless <see cref="FileAccess"/> is not Write.
        /// </summary>
        public bool Append { get; set; }

        /// <summary>
        /// Path to file.
        /// </summary>
        public string Path { get; set; }
    }
}
