using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.IO.Directory
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to get a directory's parent.
    /// </summary>
    public class DirectoryGetParentRequest : IRequest<string>
    {
        /// <summary>
        /// The relative or absolute path to the directory to search. 
        /// This string is not case-sensitive.
        /// </summary>
        public string Path { get; set; }
    }
}
