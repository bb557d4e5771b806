/*
 * Lists the full paths of files under a directory, optionally filtered by a pattern and optionally
 * descending into subdirectories.
 */
using System.IO;
using System.Linq;
using QualaZo.Tools.Cuistot.Application.Requests.IO.Directory;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.IO.Directory
{
    public class DirectoryGetFilesHandler : RequestHandler<DirectoryGetFilesRequest, string[]>
    {
        protected override string[] Handle(DirectoryGetFilesRequest request)
        {
            var path = new DirectoryInfo(request.Path);
            
            if (!path.Exists)
            {
                throw new DirectoryNotFoundException($"Search directory '{request.Path}' does not exist or could not be found.");
            }

            // A null SearchPattern falls back to "*", and Recursive selects AllDirectories. For
            // Path C:\d, pattern *.log and Recursive true, the file C:\d\x\a.log is returned as
            // that full path.
            return request.SearchPattern != null ? 
                path.GetFiles(request.SearchPattern, request.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).Select(f => f.FullName).ToArray() : 
                path.GetFiles("*", request.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).Select(f => f.FullName).ToArray();
        }
    }
}
