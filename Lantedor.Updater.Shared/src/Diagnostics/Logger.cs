/*
 * The updater's logger: the head of the chain of loggers (LoggerBase). Each Write call goes to
 * every logger appended to it (trace files, UDP ...); with none appended nothing is written.
 */
namespace Lantedor.Updater.Shared.Diagnostics
{
    public sealed class Logger : LoggerBase
    {
        private static readonly Logger s_instance = new Logger();

        private Logger()
        {
        }

        public static Logger Instance
        {
            get { return s_instance; }
        }
    }
}
