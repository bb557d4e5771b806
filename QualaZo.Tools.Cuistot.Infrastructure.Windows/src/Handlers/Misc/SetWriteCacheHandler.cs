/*
 * Logs the drive path and requested state at trace level, then passes both to
 * WindowsHelpers.SetWriteCache, which performs the change. Its exceptions propagate unchanged.
 */
using QualaZo.Tools.Cuistot.Application.Windows.Requests.Misc;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Helpers;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Misc
{
    public class SetWriteCacheHandler : RequestHandler<SetWriteCacheRequest>
    {
        private readonly ILog m_log;

        public SetWriteCacheHandler(ILogger logger)
        {
            m_log = logger.GetLog(nameof(SetWriteCacheHandler));
        }

        protected override void Handle(SetWriteCacheRequest request)
        {
            // The log comes first, so the request is recorded even when the helper fails.
            m_log.Trace($"SetWriteCache. drivePath='{request.DrivePath}' enabled='{request.Enabled}'.");

            WindowsHelpers.SetWriteCache(request.DrivePath, request.Enabled);
        }
    }
}
