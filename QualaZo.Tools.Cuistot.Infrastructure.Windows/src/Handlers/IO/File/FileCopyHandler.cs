/*
 * Copies Source to Destination; with Overwrite false, an existing destination file makes the copy
 * throw instead of replacing it.
 */
using System.IO;
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.IO.File
{
    public class FileCopyHandler : RequestHandler<FileCopyRequest>
    {
        protected override void Handle(FileCopyRequest request)
        {
            System.IO.File.Copy(request.Source, request.Destination, request.Overwrite);
        }
    }
}
