using System.Text;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.IO.Compression
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to decompress a file in a zip archive.
    /// </summary>
    public class UnzipRequest : IRequest
    {
        /// <summary>
        /// Location of the source archive.
        /// </summary>
        public string SourceArchiveFileName { get; set; }

        /// <summary>
        /// Location of the destination directory, relative or absolute path.
        /// </summary>
        public string DestinationDirectoryName { get; set; }

        /// <summary>
        /// Encoding of the file.
        /// Recommended to use <see cref="ZipHelperStrings.DefaultEncoding"/>.
        /// </summary>
        public Encoding EntryNameEncoding { get; set; }
    }
}
