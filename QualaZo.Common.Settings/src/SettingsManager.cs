/*
 * Keeps one lazily created, process-wide manager of setting groups. These are instance settings
 * that callers register for live objects, and assembly settings discovered from loaded assemblies.
 * The constructor hooks AssemblyLoad, so every later load passes through Add. Add filters out
 * unsuitable assemblies, ignores repeats, stores an AssemblySetting when it has variables, logs
 * duplicate GUI paths and can run initializer methods. SettingGroups merges both kinds into a
 * fresh list, which the duplicate check, SetSettingValue and the save methods iterate.
 * SetSettingValue routes one name and value either to a variable with that path or, through
 * SettingValuesApplicator, into nested class values.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using QualaZo.Common.Utilities.Assemblies;
using QualaZo.Common.Utilities.Messages;
using QualaZo.Common.Utilities.Reflection;
using System.Threading;
using System.Globalization;
using System;

namespace QualaZo.Common.Settings
{
    // This class keeps track of all the settings in a collection of assemblies
    internal sealed class SettingsManager
    {
        /// <summary>
        /// The single shared instance, created on the first read of This.
        /// </summary>
        private static SettingsManager m_this = null;
        private AssemblySettingList<AssemblySetting> m_assemblySettings = null;
        /// <summary>
        /// Guarded by locking the list itself in every method here that reads or changes it.
        /// </summary>
        private readonly List<InstanceSetting> m_instanceSettings = new List<InstanceSetting>();
        private Dictionary<String, AssemblySetting> m_assemblySettingDictionary = null;

        #region Properties

        /// <summary>
        /// Double-checked creation. The outer test skips the lock once the instance exists. The
        /// inner test stops a thread that waited on the lock from building a second manager and
        /// hooking AssemblyLoad twice.
        /// </summary>
        public static SettingsManager This
        {
            get
            {
                if (m_this == null)
                    lock (typeof(SettingsManager))
                        if (m_this == null)
                        {
                            m_this = new SettingsManager();
                        }
                return m_this;
            }
        }

        /// <summary>
        /// Created lazily without a lock of its own. Add and Remove reach it inside lock(this).
        /// </summary>
        internal AssemblySettingList<AssemblySetting> AssemblySettings
        {
            get
            {
                if (m_assemblySettings == null)
                    m_assemblySettings = new AssemblySettingList<AssemblySetting>();
                return m_assemblySettings;
            }
        }

        /// <summary>
        /// Returns a new list on each read, with instance settings first and assembly settings
        /// after. Only the instance part is copied under its lock.
        /// </summary>
        internal List<SettingGroup> SettingGroups
        {
            get
            {
                List<SettingGroup> result = new List<SettingGroup>();
                lock (m_instanceSettings)
                    foreach (InstanceSetting instanceSetting in m_instanceSettings)
                        result.Add(instanceSetting);
                foreach (AssemblySetting assemblySettings in this.AssemblySettings)
                    result.Add(assemblySettings);
                return result;
            }
        }

        internal Dictionary<String, AssemblySetting> AssemblySettingDictionary
        {
            get { return m_assemblySettingDictionary ?? (m_assemblySettingDictionary = new Dictionary<string, AssemblySetting>()); }
        }
        #endregion

        // Hidden utility constructor
        private SettingsManager()
        {
            // Sets the culture of the thread that first reads This to en-US. Other threads keep
            // their own culture.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-us");
            // From here on, every assembly load goes through Add. Assemblies loaded before the
            // first read of This only enter through explicit Add calls.
            AppDomain.CurrentDomain.AssemblyLoad += HandleAssemblyLoad;
        }

        // Add an instance object's settings to the settings manager
        public void AddInstanceSetting(string settingPathInXml, string settingPathInGui, string xmlFilePath, object instanceObject, object defaultValue)
        {
            // New entries are appended without looking for an existing one for the same object.
            // UpdateInstanceSetting removes first in order to replace one.
            lock (m_instanceSettings)
                m_instanceSettings.Add(new InstanceSetting(settingPathInXml, settingPathInGui, xmlFilePath, instanceObject, defaultValue));
            // A duplicate GUI path is only logged, and the new setting is kept.
            CheckDoubleAttributes();
        }

        public void UpdateInstanceSetting(string settingPathInXml, string settingPathInGui, string xmlFilePath, object instanceObject, object defaultValue)
        {
            // Removes only the first setting that references the object, then adds the new one.
            RemoveInstanceSetting(instanceObject);
            AddInstanceSetting(settingPathInXml, settingPathInGui, xmlFilePath, instanceObject, defaultValue);
        }

        // Remove an instance object's settings from the settings manager
        public void RemoveInstanceSetting(object instanceObject)
        {
            lock (m_instanceSettings)
            {
                foreach (InstanceSetting instanceSetting in m_instanceSettings)
                {
                    if (instanceSetting.DoesReferenceInstanceObject(instanceObject))
                    {
                        // Returning right after Remove ends the foreach before it moves on over
                        // the changed list, which would throw. So at most one matching setting is
                        // removed per call.
                        m_instanceSettings.Remove(instanceSetting);
                        return;
                    }
                }
            }
        }

        // Add an assembly's settings to the settings manager.
        public bool Add(Assembly assembly, bool callAssemblySettingsInitializer = false)
        {
            // Locking this serializes Add and Remove, including adds raised by AssemblyLoad on
            // other threads.
            lock (this)
            {
                if (!IsAssemblySuitableForSettings(assembly)) return false;

                // Only add the assembly if it isn't already added
                foreach (AssemblySetting assemblySetting in this.AssemblySettings)
                {
                    // Assemblies are identified by full name, so a second assembly with the same
                    // identity is ignored and false is returned.
                    if (assemblySetting.Assembly.FullName == assembly.FullName)
                        return false;
                }

                AssemblySetting newAssemblySettings = new AssemblySetting(assembly);
                // An assembly with no setting variables is not stored. The call still checks
                // duplicates, may run initializers and returns true.
                if(newAssemblySettings.Variables.Count > 0)
                    this.AssemblySettings.Add(newAssemblySettings);

                // The newly added assembly might contain double attributes
                CheckDoubleAttributes();

                // Initializers are static methods marked with AssemblySettingsInitializerAttribute
                // on static classes, which reflection reports as sealed abstract classes. Each is
                // invoked with no arguments, and an exception from one propagates out of Add.
                if (callAssemblySettingsInitializer)
                {
                    foreach (MethodInfo method in assembly.GetTypes().Where(t => t.IsSealed && t.IsClass && t.IsAbstract)
                        .SelectMany(t => t.GetRuntimeMethods().Where(m => m.IsStatic && m.GetCustomAttribute<AssemblySettingsInitializerAttribute>() != null)))
                    {
                        method.Invoke(null, new object[0]);
                    }
                }

                return true;
            }
        }

        // Tries to load the settings of an XML file into an existing assembly. Returns false if the assembly is not found
        public bool LoadSettingsIntoAssembly(string assemblyName, string settingsFilename)
        {
            foreach (AssemblySetting assemblySetting in this.AssemblySettings)
            {
                // Matches by the file name of the assembly's code base without its extension, e.g.
                // "Tools" for a code base ending in Tools.dll. Only the first match is loaded.
                if (Path.GetFileNameWithoutExtension(assemblySetting.Assembly.AssemblyCodeBase()) == assemblyName)
                {
                    assemblySetting.LoadXml(settingsFilename);
                    return true;
                }
            }
            return false;
        }

        private static bool IsAssemblySuitableForSettings(Assembly assembly)
        {
            if (assembly == null)
                return false;

            // Emitted assemblies are recognised by the runtime type of the Assembly object, whose
            // full name starts with System.Reflection.Emit and ends with AssemblyBuilder.
            String assemblyType = assembly.GetType().FullName;

            // Not interested in CodeDOM or XmlSerializer assemblies
            if (assemblyType.StartsWith("System.Reflection.Emit") && assemblyType.EndsWith("AssemblyBuilder"))
                return false;

            string assemblyDirectory;
            try
            {
                // An assembly whose directory cannot be determined is skipped instead of letting
                // the exception reach the load handler.
                assemblyDirectory = assembly.AssemblyDirectory();
            }
            catch
            {
                return false;
            }

            // A directory of "." is rejected here, and an empty one just below.
            if (assemblyDirectory == ".")
                return false;

            // Not interested in internal code-generated assemblies (like the SOAP serializer which generates assembly 'System.Xml.Serialization.GeneratedAssembly')
            if (string.IsNullOrEmpty(assemblyDirectory) ||
                assembly.ManifestModule.ScopeName.ToLower().IndexOf("dynamic module") != -1 || // CodeDom & XmlSerializer
                assembly.ManifestModule.Name.ToLower().IndexOf("memory module") != -1) // SOAP serializer
                return false;

            // Ignore .NET framework assemblies since they should not have settings
            if (assemblyDirectory.ToLower().IndexOf(@"\gac\") != -1 ||
                assemblyDirectory.ToLower().IndexOf(@"\gac_32\") != -1 ||
                assemblyDirectory.ToLower().IndexOf(@"\gac_msil\") != -1 ||
                (assemblyDirectory.ToLower().IndexOf(@"\framework") != -1 && assemblyDirectory.ToLower().IndexOf("temporary asp.net") == -1))
                return false;
            // Reaching here means the directory matched none of the GAC patterns. If it contains
            // \framework, it also contains temporary asp.net. All of these tests run on lowercased
            // text with backslash separators.
            return true;
        }

        public void Remove(Assembly assembly)
        {
            lock (this)
            {
                if (assembly == null)
                    return;
                // This is the same filter as in Add, so an assembly that Add would refuse is never
                // searched for.
                if (!IsAssemblySuitableForSettings(assembly)) return;

                foreach (AssemblySetting assemblySetting in this.AssemblySettings)
                {
                    if (assemblySetting.Assembly.FullName == assembly.FullName)
                    {
                        // Returning right after Remove keeps the foreach from continuing over the
                        // changed list.
                        this.AssemblySettings.Remove(assemblySetting);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Runs for every assembly load after construction. Every exception from Add is caught, so
        /// scanning a new assembly never throws out of the event. A thread abort is caught without
        /// logging.
        /// </summary>
        private void HandleAssemblyLoad(object pSender, AssemblyLoadEventArgs pAssemblyLoadEventArgs)
        {
            try
            {
                Add(pAssemblyLoadEventArgs.LoadedAssembly);
            }
            catch (System.IO.FileLoadException e)
            {
                // A load failure for a file named like this library is logged as a version clash.
                // Any other failure is logged with its fusion log text.
                if (e.FileName.StartsWith("QualaZo.Common.Settings", StringComparison.InvariantCultureIgnoreCase))
                    Log.LogError(SettingsInterop.SourceName, "QualaZo.Common.Settings.dll exists in the target directory with a different version", null);
                else
                    Log.LogError(SettingsInterop.SourceName, string.Format("FileLoadException: {0}", e.FusionLog), e);
            }
            catch (ReflectionTypeLoadException e)
            {
                // Each loader exception adds its type name and message on its own line.
                string msg = string.Format("Loading : {0}\r\n\r\n", pAssemblyLoadEventArgs.LoadedAssembly.FullName);
                for (int i = 0; i < e.LoaderExceptions.Length; i++)
                    msg += (e.LoaderExceptions[i].GetType() + e.LoaderExceptions[i].Message + "\r\n");
                Log.LogError(SettingsInterop.SourceName, msg, e);
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                Log.LogError(SettingsInterop.SourceName, "HandleAssemblyLoad", e);
            }
        }

        // A simple brute-force check to see if two settings use the same ID
        private void CheckDoubleAttributes()
        {
            // Takes one snapshot, then compares each pair of groups once, i before j: three groups
            // give pairs 0-1, 0-2 and 1-2. Paths repeated inside a single group are not compared.
            // Each clash is logged, and nothing is removed.
            List<SettingGroup> settingGroups = this.SettingGroups;
            for (int i = 0; i < settingGroups.Count; i++)
            {
                for (int j = i + 1; j < settingGroups.Count; j++)
                {
                    foreach (Variable firstVariable in settingGroups[i].VariablesForGui)
                    {
                        foreach (Variable secondVariable in settingGroups[j].VariablesForGui)
                        {
                            if (firstVariable.Path == secondVariable.Path)
                            {
                                Log.LogError(SettingsInterop.SourceName, string.Format("Attribute with path: {0} is defined twice", firstVariable.Path), null);
                            }
                        }
                    }
                }
            }
        }

        // Sets the GUI setting value of a setting. It converts a string into the underlying object.
        public void SetSettingValue(string settingName, string settingValue)
        {
            // The one-pair collection lets SetValues look for the same name inside nested class
            // values.
            NameValueCollection settings = new NameValueCollection {{settingName, settingValue}};
            bool found = false;
            // Every group and variable is searched without stopping at the first hit, so each
            // variable with this path is set.
            foreach (SettingGroup settingGroup in SettingGroups)
            {
                foreach (Variable variable in settingGroup.VariablesForXml)
                {
                    if (variable.Path == settingName)
                    {
                        // A direct path match converts the string with the variable's own
                        // ConvertValue.
                        variable.Value = variable.ConvertValue(settingValue);
                        found = true;
                    }
                    // Every class-typed variable is also walked with its own path as prefix. For
                    // example, "A.B.C" reaches member path "C" inside the class value of variable
                    // "A.B". A null class value here makes SetValues throw.
                    if (ReflectionUtilities.IsAClass(variable.Type))
                        if (SettingValuesApplicator.SetValues(variable.Value, variable.Path, settings))
                            found = true;
                }
            }
            // found is only true after a direct match or a write reported by SetValues, so an
            // unknown or unusable name throws.
            if (!found)
                throw new Exception(string.Format("Setting: {0} does not exist", settingName));
        }

        // Save all GUI settings to an XML file
        public void SaveAll()
        {
            // One modification log is shared by all groups in a save. SaveAll passes null instead
            // of a path, while SaveCopy passes the given path.
            SettingsModificationLog log = new SettingsModificationLog();
            foreach (SettingGroup settingGroup in SettingGroups)
                settingGroup.SaveScopeIndependentFile(log, null);
        }

        public void SaveCopy(string path)
        {
            SettingsModificationLog log = new SettingsModificationLog();
            foreach (SettingGroup settingGroup in SettingGroups)
                settingGroup.SaveScopeIndependentFile(log, path);
        }
    }
}
