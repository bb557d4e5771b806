/*
 * Severity carried by a LogArgument. Info and ERROR are the names some callers use for
 * Information and Error.
 */
namespace Lantedor.UnitSimulator.Common
{
    public enum LogArgumentSeverity
    {
        Default,
        Verbose,
        Trace,
        Debug,
        Information,
        Info = Information,
        TimingWarning,
        Warning,
        SYSTEM,
        Error,
        ERROR = Error,
        Critical,
        Fatal
    }
}
