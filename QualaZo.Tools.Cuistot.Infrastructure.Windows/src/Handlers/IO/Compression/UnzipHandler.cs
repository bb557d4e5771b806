/*
 * Extracts a zip archive into a destination directory, failing early with FileNotFoundException
 * when the archive path is not an existing file.
 */
using System.IO;
using System.IO.Compression;
using QualaZo.Tools.Cuistot.Application.Requests.IO.Compression;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.IO.Compression
{
    public class UnzipHandler : RequestHandler<UnzipRequest>
    {
        protected override void Handle(UnzipRequest request)
        {
            if (!System.IO.File.Exists(request.SourceArchiveFileName))
            {
                throw new FileNotFoundException($"The zip file '{request.SourceArchiveFileName}' does not exist.", request.SourceArchiveFileName);
            }

            // A non-null EntryNameEncoding decodes entry names that the archive does not mark as
            // UTF-8, and null leaves the library default. Either overload throws IOException when
            // an extracted file already exists in the destination.
            if (request.EntryNameEncoding != null)
            {
                ZipFile.ExtractToDirectory(request.SourceArchiveFileName, request.DestinationDirectoryName, request.EntryNameEncoding);
            }
            else
            {
                ZipFile.ExtractToDirectory(request.SourceArchiveFileName, request.DestinationDirectoryName);
            }
        }
    }
}
