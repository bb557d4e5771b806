/*
 * Logs the drive path at trace level, then returns WindowsHelpers.IsWriteCacheEnabled for it. The
 * helper alone decides the result, and any exception it throws passes through.
 */
using QualaZo.Tools.Cuistot.Application.Windows.Requests.Misc;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Helpers;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Misc
{
    public class IsWriteCacheEnabledHandler : RequestHandler<IsWriteCacheEnabledRequest, bool>
    {
        private readonly ILog m_log;

        public IsWriteCacheEnabledHandler(ILogger logger)
        {
            m_log = logger.GetLog(nameof(IsWriteCacheEnabledHandler));
        }

        protected override bool Handle(IsWriteCacheEnabledRequest request)
        {
            // The trace is written before the call, so it appears even when the helper throws.
            m_log.Trace($"IsWriteCacheEnabled. drivePath='{request.DrivePath}'.");

            return WindowsHelpers.IsWriteCacheEnabled(request.DrivePath);
        }
    }
}
