using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.IO.File
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to determine if file exists.
    /// </summary>
    public class FileExistsRequest : IRequest<bool>
    {
        /// <summary>
        /// Path to the file to verify.
        /// </summary>
        public string Path { get; set; }
    }
}
