/*
 * Holds the XML-bound parts of a plugin configuration. There is one lookup per component file,
 * with its enabled flag, the name of a behavior to apply and key/value settings, plus behaviors
 * that list interface and type names to skip. Lookups compare equal by file name alone. That is
 * what lets the configuration's set, and the provider's merge of runtime-added assemblies, keep
 * only one entry per file. The two list classes add string indexers that scan in order and return
 * the first match or null.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System;
using System.Xml.Serialization;
using System.Reflection;

namespace Lantedor.Reflection
{
    /// <summary>
    /// Represents an Assemby lookup for plugins
    /// </summary>
    [Serializable()]
    [XmlRoot("AssemblyLookup")]
    [Obfuscation(Exclude = true, ApplyToMembers = true, StripAfterObfuscation = true)]
    public class AssemblyLookup : IEquatable<AssemblyLookup>
    {
        /// <summary>
        /// Gets or sets an assembly name
        /// </summary>
        [XmlAttribute("Name")]
        public string AssemblyName
        {
            get { return m_assemblyName; }
            set { m_assemblyName = value; }
        }

        /// <summary>
        /// Gets or sets assembly behavior
        /// </summary>
        [XmlAttribute("BehaviorName")]
        public string BehaviorName
        {
            get { return m_behaviorName; }
            set { m_behaviorName = value; }
        }

        /// <summary>
        /// Gets or sets whether assembly is enabled or not
        /// </summary>
        [XmlAttribute("Enabled")]
        public bool Enabled
        {
            get { return m_isEnabled; }
            set { m_isEnabled = value; }
        }

        /// <summary>
        /// Gets or sets any specific setting for this specific assembly
        /// </summary>
        [XmlElement("Setting")]
        public PluginAssemblySettingList PluginAssemblySettings
        {
            get { return m_PluginAssemblySettings; }
            set { m_PluginAssemblySettings = value; }
        }

        /// <summary>
        /// Get the hash code for this instance
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Hashes only the name so that it agrees with Equals; two lookups for Foo.dll with
            // different settings count as one entry in a HashSet.
            return m_assemblyName.GetHashCode();
        }

        /// <summary>
        /// Assembly equality depends only on the assembly name to avoid having same plug-ins conflicting.
        /// </summary>
        /// <param name="obj">The object to compare against this one.</param>
        /// <returns>True if they are equal, false otherwise.</returns>
        public override bool Equals(object obj)
        {
            // Anything that is not an AssemblyLookup, null included, is unequal; otherwise names
            // are compared with ordinal, case-sensitive string equality, so Foo.dll and foo.dll
            // are different entries.
            if (!(obj is AssemblyLookup))
            {
                return false;
            }
            var a = (AssemblyLookup)obj;
            return a.m_assemblyName == m_assemblyName;
        }

        /// <summary>
        /// Assembly equality depends only on the assembly name to avoid having same plug-ins conflicting.
        /// </summary>
        /// <param name="other">The object to compare against this one.</param>
        /// <returns>True if they are equal, false otherwise.</returns>
        public bool Equals(AssemblyLookup other)
        {
            // Same rule as Equals(object), with a null test in place of the type test.
            if (other == null)
            {
                return false;
            }
            return other.m_assemblyName == m_assemblyName;
        }

        /// <summary>
        /// Gets the string representation for this instance.
        /// </summary>
        /// <returns>Strings containing debug information about the instance.</returns>
        public override string ToString()
        {
            var type = GetType();
            // Prints for example "AssemblyLookup: Foo.dll IsEnabled=True"; a derived class prints
            // its own type name.
            return string.Format("{0}: {1} IsEnabled={2}", type.Name, m_assemblyName, m_isEnabled);
        }

        /// <summary>
        /// Member variables
        /// </summary>
        private string m_assemblyName = string.Empty;
        /// <summary>
        /// Empty means no behavior; the provider looks up a behavior only for a non-empty name.
        /// </summary>
        private string m_behaviorName = string.Empty;
        /// <summary>
        /// Lookups are enabled unless the XML sets Enabled to false, and the provider skips
        /// disabled lookups without loading their file.
        /// </summary>
        private bool m_isEnabled = true;
        private PluginAssemblySettingList m_PluginAssemblySettings = new PluginAssemblySettingList();
    }

    /// <summary>
    /// Represents a single plugin behavior
    /// </summary>
    [Serializable()]
    [XmlRoot("Behavior")]
    [Obfuscation(Exclude = true, ApplyToMembers = true, StripAfterObfuscation = true)]
    public class Behavior
    {
        /// <summary>
        /// Gets or sets behavior name
        /// </summary>
        [XmlAttribute("Name")]
        public string Name
        {
            get { return m_sName; }
            set { m_sName = value; }
        }

        /// <summary>
        /// Gets list of ignored interface or abstract class by a specific behavior
        /// </summary>
        [XmlElement("IgnoreInterface")]
        public List<string> IgnoredInterfaces
        {
            get { return m_ignoredInterfaces; }
            set { m_ignoredInterfaces = value; }
        }

        /// <summary>
        /// Gets list of ignored class by a specific behavior
        /// </summary>
        [XmlElement("IgnoreType")]
        public List<string> IgnoredTypes
        {
            get { return m_ignoredTypes; }
            set { m_ignoredTypes = value; }
        }

        /// <summary>
        /// Member variables
        /// </summary>
        private string m_sName = string.Empty;
        /// <summary>
        /// Entries are compared with the simple Name of the requested type, not its full name, so
        /// IFoo matches any interface or class named IFoo in any namespace.
        /// </summary>
        private List<string> m_ignoredInterfaces = new List<string>();
        /// <summary>
        /// Entries are compared with the simple Name of each exported type of the assembly.
        /// </summary>
        private List<string> m_ignoredTypes = new List<string>();
    }

    /// <summary>
    /// Represents a list of plugin behaviors
    /// </summary>
    public class BehaviorList : List<Behavior>
    {
        /// <summary>
        /// Gets a behavior by it's name
        /// </summary>
        public Behavior this[string sName]
        {
            get
            {
                // Linear scan in list order: with duplicate names the first behavior wins, and an
                // unknown name gives null, which the provider treats as no behavior.
                foreach (Behavior b in this)
                {
                    if (b.Name == sName)
                        return b;
                }
                return null;
            }
        }
    }

    /// <summary>
    /// Represents a single setting for a given assembly
    /// </summary>
    [Serializable()]
    [XmlRoot("Setting")]
    [Obfuscation(Exclude = true, ApplyToMembers = true, StripAfterObfuscation = true)]
    public class PluginAssemblySetting
    {
        /// <summary>
        /// Gets or sets assembly setting key
        /// </summary>
        [XmlAttribute("Key")]
        public string Key
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets assembly setting value
        /// </summary>
        [XmlAttribute("Value")]
        public string Value
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Represents a list of plugin assembly settings
    /// </summary>
    public class PluginAssemblySettingList : List<PluginAssemblySetting>
    {
        /// <summary>
        /// Get setting by key
        /// </summary>
        public string this[string key]
        {
            get
            {
                // Same first-match scan as BehaviorList; a missing key yields null rather than an
                // exception, and string equality makes keys case-sensitive.
                foreach (PluginAssemblySetting b in this)
                {
                    if (b.Key == key)
                        return b.Value;
                }
                return null;
            }
        }
    }
}
