/*
 * Reads a file's version resource and returns its four file-version numbers as a System.Version,
 * answering the MediatR request synchronously.
 */
using System.Diagnostics;
using System.IO;
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.IO.File
{
    public class FileVersionHandler : RequestHandler<FileVersionRequest, System.Version>
    {
        protected override System.Version Handle(FileVersionRequest request)
        {
            var info = FileVersionInfo.GetVersionInfo(request.Path);
            // A file without version information gives all four parts as zero, so the result is
            // 0.0.0.0.
            return new System.Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }
    }
}
