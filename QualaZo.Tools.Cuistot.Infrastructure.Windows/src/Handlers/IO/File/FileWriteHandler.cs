/*
 * Writes Content to Path, replacing existing text unless Append is set. Both branches create the
 * file when it is missing and write UTF-8.
 */
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.IO.File
{
    public class FileWriteHandler : RequestHandler<FileWriteRequest>
    {
        protected override void Handle(FileWriteRequest request)
        {
            if (!request.Append)
            {
                System.IO.File.WriteAllText(request.Path, request.Content);
            }
            else
            {
                System.IO.File.AppendAllText(request.Path, request.Content);
            }
        }
    }
}
