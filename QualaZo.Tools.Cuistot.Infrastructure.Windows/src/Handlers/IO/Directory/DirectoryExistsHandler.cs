/*
 * Reports whether Path names an existing directory; a file path, an invalid path or an
 * inaccessible location yields false instead of throwing.
 */
using QualaZo.Tools.Cuistot.Application.Requests.IO.Directory;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.IO.Directory
{
    public class DirectoryExistsHandler : RequestHandler<DirectoryExistsRequest, bool>
    {
        protected override bool Handle(DirectoryExistsRequest request)
        {
            return System.IO.Directory.Exists(request.Path);
        }
    }
}
