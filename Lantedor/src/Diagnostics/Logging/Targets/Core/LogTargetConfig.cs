/*
 * Configuration model for log targets. LogTargetConfigs holds one LogTargetConfig per target. Each
 * LogTargetConfig has a type name, key/value settings, and a trace list in which the item element
 * name picks the add or remove subclass. The constructors fill the lists, so a newly built object
 * has empty collections rather than null ones.
 */
#region

using System.Collections.Generic;
using System.Runtime.Serialization;
using Lantedor.Configuration;
using Lantedor.Diagnostics.Logging.Core;

#endregion

namespace Lantedor.Diagnostics.Logging.Targets.Core
{
    #region LogTargetConfigs

    [ConfigurationClass(DefaultName = "logTargets")]
    public class LogTargetConfigs
    {
        public LogTargetConfigs()
        {
            LogTargets = new List<LogTargetConfig>();
        }

        [ConfigurationCollection(IsEmbedded = true)]
        public List<LogTargetConfig> LogTargets { get; set; }
    }

    #endregion

    #region LogTargetConfig

    [ConfigurationClass(DefaultName = "logTarget")]
    public class LogTargetConfig
    {
        public LogTargetConfig()
        {
            Settings = new List<LogTargetSetting>();
            Traces = new List<LogTargetTrace>();
        }

        /// <summary>
        /// The assembly-qualified type name that LogTargetLoader passes to Type.GetType, and that
        /// the params overload of LogTarget.Initialize fills from GetType().
        /// </summary>
        [ConfigurationProperty(Name = "type")]
        public string AssemblyQualifiedType { get; set; }

        /// <summary>
        /// These pairs become the dictionary in LogTargetSettings, so keys must be unique and are
        /// compared case-sensitively there.
        /// </summary>
        [ConfigurationCollection(Name = "settings"), ConfigurationCollectionItem(Name = "add")]
        public List<LogTargetSetting> Settings { get; set; }

        /// <summary>
        /// The element name decides the runtime type: "add" items become AddLogTargetTrace and
        /// "remove" items become RemoveLogTargetTrace. LogTarget.Initialize tells them apart only
        /// by that type.
        /// </summary>
        [ConfigurationCollection, ConfigurationCollectionItem(Name = "add", Type = typeof(AddLogTargetTrace))]
        [ConfigurationCollectionItem(Name = "remove", Type = typeof(RemoveLogTargetTrace))]
        public List<LogTargetTrace> Traces { get; set; }
    }

    #endregion

    #region LogTargetSetting

    [ConfigurationClass]
    public class LogTargetSetting
    {
        [ConfigurationProperty]
        public string Key { get; set; }

        [ConfigurationProperty]
        public string Value { get; set; }
    }

    #endregion

    #region LogTargetTrace

    /// <summary>
    /// Shared shape of a trace, pairing a logger name with a severity. The subclasses add no
    /// members, so the type alone carries whether the trace subscribes or unsubscribes.
    /// </summary>
    [ConfigurationClass]
    [DataContract]
    public abstract class LogTargetTrace
    {
        [ConfigurationProperty, DataMember]
        public string LoggerName { get; set; }

        [ConfigurationProperty, DataMember]
        public LogSeverity Severity { get; set; }
    }

    #endregion

    #region AddLogTargetTrace

    [ConfigurationClass]
    [DataContract]
    public class AddLogTargetTrace : LogTargetTrace { }

    #endregion

    #region RemoveLogTargetTrace

    [ConfigurationClass]
    [DataContract]
    public class RemoveLogTargetTrace : LogTargetTrace { }

    #endregion
}
