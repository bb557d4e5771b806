/*
 * Moves or renames a directory; the call throws when Destination already exists or lies on a
 * different volume than Source.
 */
using QualaZo.Tools.Cuistot.Application.Requests.IO.Directory;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.IO.Directory
{
    public class DirectoryMoveHandler : RequestHandler<DirectoryMoveRequest>
    {
        protected override void Handle(DirectoryMoveRequest request)
        {
            System.IO.Directory.Move(request.Source, request.Destination);
        }
    }
}
