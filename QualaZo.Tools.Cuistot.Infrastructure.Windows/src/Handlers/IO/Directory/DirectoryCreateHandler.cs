/*
 * Creates the directory at Path together with any missing parents; an existing directory is left
 * as is without error.
 */
using QualaZo.Tools.Cuistot.Application.Requests.IO.Directory;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.IO.Directory
{
    public class DirectoryCreateHandler : RequestHandler<DirectoryCreateRequest>
    {
        protected override void Handle(DirectoryCreateRequest request)
        {
            System.IO.Directory.CreateDirectory(request.Path);
        }
    }
}
