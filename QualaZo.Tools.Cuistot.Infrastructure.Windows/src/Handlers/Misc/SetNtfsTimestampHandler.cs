/*
 * Writes NtfsDisableLastAccessUpdate as a DWORD under the HKLM FileSystem key, creating the key if
 * needed. The reading handler then reports the matching state.
 */
using QualaZo.Tools.Cuistot.Application.Enumerations;
using QualaZo.Tools.Cuistot.Application.Windows.Requests.Misc;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Interfaces;
using MediatR;
using Microsoft.Win32;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Misc
{
    public class SetNtfsTimestampHandler : RequestHandler<SetNtfsTimestampRequest>
    {
        private readonly ILog m_log;
        private readonly IRegistryHiveFactory m_hiveFactory;

        public SetNtfsTimestampHandler(ILogger logger, IRegistryHiveFactory hiveFactory)
        {
            m_log = logger.GetLog(nameof(SetNtfsTimestampHandler));
            m_hiveFactory = hiveFactory;
        }

        protected override void Handle(SetNtfsTimestampRequest request)
        {
            m_log.Trace($"SetNtfsTimestamp. enabled='{request.Enabled}'.");

            // The hive comes from the injected factory, and both the hive and the key are disposed
            // right after the single write.
            using (var hive = m_hiveFactory.Create(Hive.LocalMachine))
            using (var key = hive.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\FileSystem", true))
            {
                // The value is inverted: Enabled true writes 0 and false writes 1, which the
                // reader maps back to true and false.
                key.SetValue("NtfsDisableLastAccessUpdate", request.Enabled ? 0 : 1, RegistryValueKind.DWord);
            }
        }
    }
}
