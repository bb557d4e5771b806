/*
 * Returns the full path of the parent directory of Path, or null when Path is a root such as C:\
 * and has no parent.
 */
using QualaZo.Tools.Cuistot.Application.Requests.IO.Directory;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.IO.Directory
{
    public class DirectoryGetParentHandler : RequestHandler<DirectoryGetParentRequest, string>
    {
        protected override string Handle(DirectoryGetParentRequest request)
        {
            return System.IO.Directory.GetParent(request.Path)?.FullName;
        }
    }
}
