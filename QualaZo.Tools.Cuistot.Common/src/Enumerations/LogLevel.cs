/*
 * Orders log severities from Critical (0) to Verbose (5); LoggerManager compares these positions
 * numerically.
 */
namespace QualaZo.Tools.Cuistot.Common.Enumerations
{
    public enum LogLevel
    {
        Critical,
        Error,
        Warning,
        Informational,
        Performance,
        Verbose
    }
}
