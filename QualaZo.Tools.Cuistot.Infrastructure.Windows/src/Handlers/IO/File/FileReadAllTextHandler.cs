/*
 * Reads a whole file as a string, checking first that it exists so that the exception names the
 * path.
 */
using System.IO;
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.IO.File
{
    public class FileReadAllTextHandler : RequestHandler<FileReadAllTextRequest, string>
    {
        protected override string Handle(FileReadAllTextRequest request)
        {
            if (!System.IO.File.Exists(request.Path))
            {
                throw new FileNotFoundException($"The file '{request.Path}' does not exist.", request.Path);
            }

            // Without an Encoding, the text is decoded by byte-order-mark detection, with UTF-8 as
            // the fallback.
            if (request.Encoding == null)
            {
                return System.IO.File.ReadAllText(request.Path);
            }

            return System.IO.File.ReadAllText(request.Path, request.Encoding);
        }
    }
}
