/*
 * Opens Path and returns the open stream, which the caller must dispose. Append creates a missing
 * file and writes at its end, while Open requires the file to exist.
 */
using System.IO;
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.IO.File
{
    public class FileStreamHandler : RequestHandler<FileStreamRequest, FileStream>
    {
        protected override FileStream Handle(FileStreamRequest request)
        {
            return System.IO.File.Open(request.Path, request.Append ? FileMode.Append : FileMode.Open);
        }
    }
}
