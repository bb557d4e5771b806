/*
 * Moves Source to Destination; with Overwrite false, an existing destination file makes the move
 * throw instead of replacing it.
 */
using System.IO;
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.IO.File
{
    public class FileMoveHandler : RequestHandler<FileMoveRequest>
    {
        protected override void Handle(FileMoveRequest request)
        {
            System.IO.File.Move(request.Source, request.Destination, request.Overwrite);
        }
    }
}
