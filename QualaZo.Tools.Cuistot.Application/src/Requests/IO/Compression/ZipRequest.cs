using System.Text;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.IO.Compression
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to compress a file in a zip archive.
    /// </summary>
    public class ZipRequest : IRequest
    {
        /// <summary>
        /// Location of the source directory, relative or absolute path.
        /// </summary>
        public string SourceArchiveFileName { get; set; }

        /// <summary>
        /// Location of the destination archive.
        /// </summary>
        public string DestinationArchiveFileName { get; set; }

        /// <summary>
        /// If true, include the directory in the root of the archive; If false, only includes its contents to the root of the destination archive.
        /// </summary>
        public bool IncludeBaseDirectory { get; set; }

        /// <summary>
        /// Encoding of the file.
        /// Recommended to use <see cref="ZipHelperStrings.DefaultEncoding"/>.
        /// </summary>
        public Encoding EntryNameEncoding { get; set; }
    }
}
