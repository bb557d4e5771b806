using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.IO.Directory
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to create a folder.
    /// </summary>
    public class DirectoryCreateRequest : IRequest
    {
        /// <summary>
        /// Full path of the directory to create, multiple new directory may be created.
        /// </summary>
        public string Path { get; set; }
    }
}
