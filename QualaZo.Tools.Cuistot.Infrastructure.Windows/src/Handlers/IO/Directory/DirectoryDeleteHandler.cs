/*
 * Deletes the directory at Path; with Recursive false, a directory that still holds files or
 * subdirectories makes the call throw.
 */
using QualaZo.Tools.Cuistot.Application.Requests.IO.Directory;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.IO.Directory
{
    public class DirectoryDeleteHandler : RequestHandler<DirectoryDeleteRequest>
    {
        protected override void Handle(DirectoryDeleteRequest request)
        {
            System.IO.Directory.Delete(request.Path, request.Recursive);
        }
    }
}
