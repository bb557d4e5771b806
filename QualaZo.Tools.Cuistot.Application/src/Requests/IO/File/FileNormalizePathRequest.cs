using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.IO.File
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to normalize a file path.
    /// </summary>
    public class FileNormalizePathRequest : IRequest<string>
    {
        /// <summary>
        /// Location of the file to normalize.
        /// </summary>
        public string Path { get; set; }
    }
}
