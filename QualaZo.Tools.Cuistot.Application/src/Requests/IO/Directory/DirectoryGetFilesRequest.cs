using System.IO;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.IO.Directory
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to return a list of files in a given directory.
    /// </summary>
    public class DirectoryGetFilesRequest : IRequest<string[]>
    {
        /// <summary>
        /// The relative or absolute path to the directory to search. 
        /// This string is not case-sensitive.
        /// </summary>
        public string Path { get; set; }


        /// <summary>
        /// The search string to match against the names of files in <see cref="Path"/>.
        /// This parameter can contain a combination of valid literal path and wildcard 
        /// (* and ?) characters, but doesn't support 
        /// regular expressions.
        /// </summary>
        public string SearchPattern { get; set; }


        /// <summary>
        /// A value that specifies whether to search the current directory, or the current directory 
        /// and all subdirectories.
        /// </summary>
        public bool Recursive { get; set; }
    }
}
