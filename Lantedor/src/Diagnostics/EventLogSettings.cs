/*
 * The event log settings of GeneralSettings.gconfig (element "eventLogSettings").
 */
using Lantedor.Configuration;

namespace Lantedor.Diagnostics
{
    [ConfigurationClass]
    public class EventLogSettings
    {
        /// <summary>
        /// Maximum size of the event log, in kilobytes.
        /// </summary>
        [ConfigurationProperty]
        public long MaximumSize { get; set; }
    }
}
