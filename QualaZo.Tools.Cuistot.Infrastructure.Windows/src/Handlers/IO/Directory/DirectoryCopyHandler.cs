/*
 * Copies a directory's files into a destination, recursing into subdirectories when asked and
 * creating destination folders as it goes.
 */
using System.IO;
using QualaZo.Tools.Cuistot.Application.Requests.IO.Directory;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.IO.Directory
{
    public class DirectoryCopyHandler : RequestHandler<DirectoryCopyRequest>
    {
        protected override void Handle(DirectoryCopyRequest request)
        {
            DirectoryCopy(request.SourceDirName, request.DestDirName, request.CopySubDirs, request.Overwrite);
        }

        /// <summary>
        /// Files of the current level are copied before any recursion. For src\a.txt and
        /// src\sub\b.txt, the result is dest\a.txt and dest\sub\b.txt.
        /// </summary>
        public void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, bool overwrite)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    $"Source directory '{sourceDirName}' does not exist or could not be found.");
            }

            // CreateDirectory also builds any missing parents of destDirName.
            if (!System.IO.Directory.Exists(destDirName))
            {
                System.IO.Directory.CreateDirectory(destDirName);
            }

            foreach (var file in dir.GetFiles())
            {
                var temppath = Path.Combine(destDirName, file.Name);
                // With overwrite false, an existing target file makes CopyTo throw, which stops
                // the copy part-way with earlier files already in place.
                file.CopyTo(temppath, overwrite);
            }

            if (!copySubDirs)
                return;

            foreach (var subdir in dir.GetDirectories())
            {
                var temppath = Path.Combine(destDirName, subdir.Name);
                // Deeper levels always pass true, so copySubDirs only decides whether to descend
                // at all.
                DirectoryCopy(subdir.FullName, temppath, true, overwrite);
            }
        }
    }
}
