/*
 * Returns the UTC last-write time of Path; the DateTime converts implicitly to a DateTimeOffset
 * with zero offset.
 */
using System.IO;
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.IO.File
{
    public class FileLastWriteHandler : RequestHandler<FileLastWriteRequest, System.DateTimeOffset>
    {
        protected override System.DateTimeOffset Handle(FileLastWriteRequest request)
        {
            return System.IO.File.GetLastWriteTimeUtc(request.Path);
        }
    }
}
