using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.IO.File
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to copy a file.
    /// </summary>
    public class FileCopyRequest : IRequest
    {
        /// <summary>
        /// Path of the file to copy.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// New path to copy the file to.
        /// </summary>
        public string Destination { get; set; }
        
        /// <summary>
        /// Set to true to overwrite existing file. If not set, destination file must be deleted first because a copy shows as successful 
        /// for cuistot even if the file update failed because the file was locked.
        /// </summary>
        public bool Overwrite { get; set; }
    }
}
