/*
 * Gathers the static fields and properties of one assembly that carry a SettingsAttribute, then
 * loads their values from a ".config" file next to the assembly and writes back only the values
 * that differ from their defaults. The constructor works out the file path and calls Init, which
 * runs CreateVariables, then LoadXml, then the duplicate-path check, in that order. LoadXml
 * depends on Variables already being filled. Both the GUI view and the XML view return the same
 * Variables list. Struct and class values are read and written by path through
 * SettingValuesApplicator and SettingValuesComparator, while array variables throw.
 */
using QualaZo.Common.Utilities.Assemblies;
using QualaZo.Common.Utilities.Messages;
using System;
using System.Reflection;
using System.Threading;

namespace QualaZo.Common.Settings
{
    /// <summary>
    /// This class represents one assembly on the Setting Manager GUI.
    /// </summary>
    public class AssemblySetting : SettingGroup
    {
        /// <summary>
        /// The assembly that this Setting represents
        /// </summary>
        public readonly Assembly Assembly;

        /// <summary>
        /// Configuration file full name
        /// </summary>
        private readonly string m_fileName;

        private const bool ShowDebug = false;

        /// <summary>
        /// Returns the same list instance as VariablesForXml, so the GUI and the XML side work on
        /// one set of Variable objects.
        /// </summary>
        public override VariableList<Variable> VariablesForGui
        {
            get { return Variables; }
        }

        public override VariableList<Variable> VariablesForXml
        {
            get { return Variables; }
        }

        public string FileName
        {
            get { return m_fileName; }
        }

        /// <summary>
        /// Filled only by CreateVariables during construction. The order follows Assembly.GetTypes
        /// and, within each type, properties before fields, as GetMemberInfos returns them.
        /// </summary>
        public readonly VariableList<Variable> Variables = new VariableList<Variable>();

        /// <summary>
        /// For every assembly that contains variables (ie: settings) we create one <see cref="AssemblySetting"/>.
        /// We have custom serialization and Variables function.
        /// </summary>
        /// <param name="pAssembly">The assembly where the setting were declared.</param>
        public AssemblySetting(Assembly pAssembly)
        {
            Assembly = pAssembly;

            string assemblyFullName = AssemblyUtil.AssemblyCodeBase(pAssembly);
            // Falls back to the current directory when GetDirectoryName returns null, for example
            // for a root path.
            string dllPath = System.IO.Path.GetDirectoryName(assemblyFullName) ?? ".";

            string simpleAssemblyName = System.IO.Path.GetFileNameWithoutExtension(assemblyFullName);

            // Example: a code base of C:\app\Foo.dll gives C:\app\Foo.config.
            m_fileName = System.IO.Path.Combine(dllPath, simpleAssemblyName + ".config");

            Init();
        }

        private void Init()
        {
            try
            {
                // CreateVariables must come first because LoadXml only walks the variables that
                // are already in the list.
                CreateVariables();
                LoadXml();
            }
            catch (ThreadAbortException)
            {
                // When the thread is being aborted, the duplicate check and the later steps are
                // skipped.
                return;
            }
            catch (Exception e)
            {
                // A LoadXml failure is logged here. Variables applied before the throw keep their
                // loaded values, and the rest keep their declared values.
                Log.LogError(SettingsInterop.SourceName, "AssemblySetting", e);
            }

            // Runs even when loading failed, because it only needs Variables.
            CheckDoubleAttributes();

            AssertAbsenceOfIllegalObfuscatedSetting(Assembly);

            CleanAppSettings();
        }

        private void LoadXml()
        {
            LoadXml(this.m_fileName);
        }

        /// <summary>
        /// Can also be called later with another file. Scalar variables whose path is absent from
        /// the file keep their current value and are not reset to the default.
        /// </summary>
        public void LoadXml(string filename)
        {
            var settingValues = XmlSettingSerializer.Load(filename);

            foreach (var variable in Variables)
            {
                if (variable.IsStructOrClass)
                {
                    // Writes member values into the existing object held by the variable, matching
                    // entries under the variable's path.
                    SettingValuesApplicator.SetValues(variable.Value, variable.Path, settingValues);
                }
                else if (variable.IsArray)
                {
                    // Throwing here ends the loop, so no variable after this one is loaded.
                    throw new Exception("Not supported.");
                }
                else
                {
                    // The NameValueCollection indexer gives null when the key is missing, so a
                    // missing entry leaves the value untouched.
                    var value = settingValues[variable.Path];
                    if (value != null)
                    {
                        variable.Value = SettingValuesApplicator.ConvertToValue(variable.Type, value);
                    }
                }
            }
        }

        /// <summary>
        /// The path argument is not used here; this always writes the assembly's own .config file.
        /// </summary>
        public override void SaveScopeIndependentFile(SettingsModificationLog settingsModificationLog, string path = null)
        {
            SaveXml(m_fileName, settingsModificationLog);
        }

        /// <summary>
        /// Builds a collection that holds only the non-default values. Example: an int with default
        /// 5 and value 7 is stored as "7" under its path, while a value of 5 is left out.
        /// </summary>
        private void SaveXml(string pFileName, SettingsModificationLog settingsModificationLog)
        {
            var settingValues = new System.Collections.Specialized.NameValueCollection();

            foreach (var variable in Variables)
            {
                if (variable.IsStructOrClass)
                {
                    // The comparator returns the differing member entries under the variable's
                    // path, and they are added all at once.
                    settingValues.Add(SettingValuesComparator.Compare(variable.Value, variable.DefaultValue, variable.Path));
                }
                else if (variable.IsArray)
                {
                    throw new Exception("Not supported.");
                }
                else
                {
                    object value = variable.Value;
                    object defaultValue = variable.DefaultValue;
                    // Equals compares boxed values, so two boxed 5s count as equal. A null value
                    // is never written.
                    if (value != null && !value.Equals(defaultValue))
                    {
                        settingValues.Add(variable.Path, value.ToString());
                    }
                }
            }

            XmlSettingSerializer.SaveIfNecessary(pFileName, settingValues, false, settingsModificationLog);
        }

        /// <summary>
        /// Scans every type for public and non-public static members. The false argument marks each
        /// member as top-level rather than a struct member. IsSupported also drops any path that
        /// contains ".Debug.", such as "App.Debug.Level".
        /// </summary>
        void CreateVariables()
        {
            try
            {
                foreach (Type type in Assembly.GetTypes())
                {
                    MemberInfo[] memberInfos = type.GetMemberInfos(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); // Support private properties. ex: static string mults_database_directory {set;}
                    foreach (MemberInfo memberInfo in memberInfos)
                    {
                        SettingsAttribute settingsAttribute = ReflectionUtilities.GetSettingAttribute(memberInfo);
                        if (settingsAttribute != null && settingsAttribute.IsSupported(memberInfo, false))
                        {
                            Variables.Add(new Variable(this, memberInfo, type, settingsAttribute));
                        }
                    }
                }
            }
            catch (ReflectionTypeLoadException e)
            {
                var loaderExceptions = string.Empty;
                int index = 1;
                foreach (Exception ex in e.LoaderExceptions)
                {
                    // Builds a numbered list such as "1- first message| 2- second message| ".
                    loaderExceptions += index + "- ";
                    loaderExceptions += ex.Message;
                    loaderExceptions += @"| ";
                    index++;
                }

                Log.LogWarning("Assembly settings loading", string.Format("Loaded file {0} with error loading types. LoaderExceptions = {1}", AssemblyUtil.AssemblyCodeBase(Assembly), loaderExceptions), e);
            }
            catch (ThreadAbortException)
            {
                // Going to restart.
            }
            catch (Exception e)
            {
                // Variables added before the failure stay in the list.
                Log.LogWarning("Assembly settings loading", String.Format("The file {0} didn't load properly", AssemblyUtil.AssemblyCodeBase(Assembly)), e);
            }
        }

        /// <summary>
        /// Compares every pair of variables and only logs; duplicates stay in the list. A path that
        /// appears three times logs three errors, for the pairs (0,1), (0,2) and (1,2).
        /// </summary>
        private void CheckDoubleAttributes()
        {
            for (int i = 0; i < Variables.Count; i++)
            {
                for (int j = i + 1; j < Variables.Count; j++)
                {
                    if (Variables[i].Path == Variables[j].Path)
                    {
                        Log.LogError(SettingsInterop.SourceName, String.Format("Attribute with path: {0} is defined twice", Variables[i].Path), null);
                    }
                }
            }
        }

        /// <summary>
        /// The generic appSettings section is intentionally left untouched.
        /// </summary>
        private void CleanAppSettings()
        {
            // Don't do anything.
            // There might be other assemblies using the appSettings, unfair to destroy everything.
        }
    }
}
