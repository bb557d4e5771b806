#region

using Microsoft.Extensions.DependencyInjection;

#endregion

namespace QualaZo.Tools.Cuistot.Common.Logging {
    /// <summary>
    /// An Interface to provide logging singleton instance
    /// </summary>
    public interface ILogger {
        /// <summary>
        /// Intercepts the logging singleton instance for out process event recodring
        /// </summary>
        /// <param name="source">A source to be identified as poducer of events to be logged </param>
        /// <returns>An ILog</returns>
        ILog GetLog(string source);

        /// <summary>
        /// Registers the target logger into logging singleton instance
        /// </summary>
        /// <param name="logStore">An instance of logger that implements ILogStore</param>
        /// <param name="config">An instance of log config that defines the properties of producing </param>
        void RegisterLogStore(ILogStore logStore, ILogConfig config);
    }
}
