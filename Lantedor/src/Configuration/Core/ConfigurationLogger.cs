using Lantedor.Diagnostics.Logging;
using System.Configuration;

namespace Lantedor.Configuration.Core
{
    /// <summary>
    ///  Used to log information about Configuration.
    /// </summary>
    public class ConfigurationLogger
    {
        internal static readonly ILogger Logger = GlobalLogManager.GetClassLogger(typeof(ConfigurationManager));

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationLogger"/> class.
        /// </summary>
        public ConfigurationLogger()
        {
        }
    }
}
