/*
 * Reads NtfsDisableLastAccessUpdate under HKLM\SYSTEM\CurrentControlSet\Control\FileSystem and
 * reports whether last-access timestamps count as enabled. A missing key or a missing value means
 * enabled.
 */
using QualaZo.Tools.Cuistot.Application.Enumerations;
using QualaZo.Tools.Cuistot.Application.Windows.Requests.Misc;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Interfaces;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Misc
{
    public class IsNtfsTimestampEnabledHandler : RequestHandler<IsNtfsTimestampEnabledRequest, bool>
    {
        private readonly IRegistryHiveFactory m_hiveFactory;
        private readonly ILog m_log;

        public IsNtfsTimestampEnabledHandler(ILogger logger, IRegistryHiveFactory hiveFactory)
        {
            m_hiveFactory = hiveFactory;
            m_log = logger.GetLog(nameof(IsNtfsTimestampEnabledHandler));
        }

        protected override bool Handle(IsNtfsTimestampEnabledRequest request)
        {
            object rawNtfsSetting;

            using (var hive = m_hiveFactory.Create(Hive.LocalMachine))
            using (var key = hive.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\FileSystem"))
            {
                // A missing subkey makes key null, so rawNtfsSetting stays null instead of
                // throwing.
                rawNtfsSetting = key?.GetValue("NtfsDisableLastAccessUpdate");
            }

            m_log.Trace($"IsNtfsTimestampEnabled. rawNtfsSetting='{rawNtfsSetting}'.");

            if (rawNtfsSetting == null) return true;

            // Only three values mean disabled: int 1, and 0x80000001 or 0x80000003 as either int
            // or uint. So int 0 or 2 gives true, int 1 gives false, and a string "1" falls to
            // default and gives true.
            switch (rawNtfsSetting)
            {
                case uint n when n == 0x80000001 || n == 0x80000003:
                // unchecked lets the two constants, which are larger than int.MaxValue, be
                // compared as the negative int that a DWORD may be read back as.
                case int r when r == 1 || r == unchecked((int)0x80000001) || r == unchecked((int)0x80000003):
                    return false;
                default:
                    return true;
            }
        }
    }
}
