/*
 * Deletes the file at Path; when IgnoreIfNotExist is set and the file is absent, the method
 * returns before calling Delete.
 */
using System.IO;
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.IO.File
{
    public class FileDeleteHandler : RequestHandler<FileDeleteRequest>
    {
        protected override void Handle(FileDeleteRequest request)
        {
            if (request.IgnoreIfNotExist && !System.IO.File.Exists(request.Path))
            {
                return;
            }

            System.IO.File.Delete(request.Path);
        }
    }
}
