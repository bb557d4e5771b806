using System;
using System.IO;
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.IO.File
{
    public class FileNormalizePathHandler : RequestHandler<FileNormalizePathRequest, string>
    {
        protected override string Handle(FileNormalizePathRequest request)
        {
            // the original string is wrapped in a Uri first,
            // this way GetFullPath can trim off any ...\..\ progressively
            // https://stackoverflow.com/questions/32805205/path-getfullpath-incorrect-parses-copy-paste-address
            // https://docs.microsoft.com/en-us/dotnet/api/system.io.path.getfullpath?view=net-6.0#remarks
            // https://social.msdn.microsoft.com/Forums/vstudio/en-US/9fd469db-4771-4cd0-9ce2-c401e8f048e9/pathgetfullpath-not-resolving-correctly

            var uri = new Uri(request.Path);
            var localPath = uri.LocalPath;
            var fullName = Path.GetFullPath(localPath);

            // Upper case names the same path only where the file system ignores case (Windows).
            var trimmed = fullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return OperatingSystem.IsWindows() ? trimmed.ToUpperInvariant() : trimmed;
        }
    }
}
