/*
 * Creates or truncates a file and optionally sizes it to AllocateSpace bytes. Disk-full failures
 * are logged and turned into an ApiErrorException of type DiskSpaceException.
 */
using System.IO;
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using QualaZo.Tools.Cuistot.Common.Enumerations;
using QualaZo.Tools.Cuistot.Common.Exceptions;
using QualaZo.Tools.Cuistot.Common.Logging;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.IO.File
{
    public class FileCreateHandler : RequestHandler<FileCreateRequest>
    {
        private readonly ILog m_log;

        public FileCreateHandler(ILogger logger)
        {
            m_log = logger.GetLog(nameof(FileCreateHandler));
        }

        protected override void Handle(FileCreateRequest request)
        {
            try
            {
                using (var fileStream = System.IO.File.Create(request.Path))
                {
                    if (request.AllocateSpace != 0)
                    {
                        // Extends the new, empty file to AllocateSpace bytes, so 1048576 gives a 1
                        // MiB file. A value of zero skips this and leaves the file empty.
                        fileStream.SetLength(request.AllocateSpace);
                    }

                    // Flush(true) pushes buffered data past the OS cache to the device before the
                    // stream closes.
                    fileStream.Flush(true);
                }
            }
            catch (IOException e) when ((e.HResult & 0xFFFF) == 0x70 || (e.HResult & 0xFFFF) == 0x27 || e.HResult == 28 /* ENOSPC off Windows */)
            {
                // Only IOExceptions whose HResult matches the listed codes reach here; any other
                // exception leaves the method unchanged.
                const string errorMessage = "Unable to allocate disk space on the device.";

                m_log.Error(errorMessage, e);
                throw new ApiErrorException(ApiErrorType.DiskSpaceException, errorMessage, request, e);
            }
        }
    }
}
