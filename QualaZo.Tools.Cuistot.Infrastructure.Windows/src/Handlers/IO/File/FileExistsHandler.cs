/*
 * Reports whether Path names an existing file; directories, invalid paths and unreadable locations
 * give false rather than an exception.
 */
using System.IO;
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.IO.File
{
    public class FileExistsHandler : RequestHandler<FileExistsRequest, bool>
    {
        protected override bool Handle(FileExistsRequest request)
        {
            return System.IO.File.Exists(request.Path);
        }
    }
}
