using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.IO.Directory
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to determine if directory exists.
    /// </summary>
    public class DirectoryExistsRequest : IRequest<bool>
    {
        /// <summary>
        /// Full path of directory to verify.
        /// </summary>
        public string Path { get; set; }
    }
}
