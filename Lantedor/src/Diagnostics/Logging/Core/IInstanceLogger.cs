/*
 * A logger created for one object instance (LogManager.CreateInstanceLogger); its owner disposes
 * it with itself.
 */
namespace Lantedor.Diagnostics.Logging.Core
{
    public interface IInstanceLogger : ILogger
    {
        object Instance { get; }
    }
}
