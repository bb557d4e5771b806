/*
 * Packs the directory named by SourceArchiveFileName into a new archive at
 * DestinationArchiveFileName, using the fastest compression level.
 */
using System.IO;
using System.IO.Compression;
using QualaZo.Tools.Cuistot.Application.Requests.IO.Compression;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.IO.Compression
{
    public class ZipHandler : RequestHandler<ZipRequest>
    {
        protected override void Handle(ZipRequest request)
        {
            // The check gives a message naming the missing directory before any archive file is
            // created.
            if (!System.IO.Directory.Exists(request.SourceArchiveFileName))
            {
                throw new DirectoryNotFoundException($"The source directory '{request.SourceArchiveFileName}' does not exist.");
            }

            // With IncludeBaseDirectory true, entries are nested under the folder name: for folder
            // logs holding a.txt, the entry is logs/a.txt instead of a.txt.
            if (request.EntryNameEncoding != null)
            {
                ZipFile.CreateFromDirectory(request.SourceArchiveFileName, request.DestinationArchiveFileName, CompressionLevel.Fastest, request.IncludeBaseDirectory, request.EntryNameEncoding);
            }
            else
            {
                ZipFile.CreateFromDirectory(request.SourceArchiveFileName, request.DestinationArchiveFileName, CompressionLevel.Fastest, request.IncludeBaseDirectory);
            }
        }
    }
}
