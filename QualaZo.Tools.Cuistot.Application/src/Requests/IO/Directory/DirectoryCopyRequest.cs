using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.IO.Directory
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to copy a folder.
    /// </summary>
    public class DirectoryCopyRequest : IRequest
    {
        /// <summary>
        /// Source folder path to copy.
        /// </summary>
        public string SourceDirName { get; set; }

        /// <summary>
        /// New path to copy the directory to.
        /// </summary>
        public string DestDirName { get; set; }

        /// <summary>
        /// True to recursively copy subdirectories.
        /// </summary>
        public bool CopySubDirs { get; set; }

        /// <summary>
        /// Set to true to overwrite existing file. If not set, destination file must be deleted first because a copy shows as successful 
        /// for cuistot even if the file update failed because the file was locked.
        /// </summary>
        public bool Overwrite { get; set; }
    }
}
