using QualaZo.Common.Utilities.Assemblies;
using QualaZo.Common.Utilities.Messages;
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace QualaZo.Common.Settings
{
    /// <summary>
    /// The external interface to the Setting Manager.  Entry and exit points for Setting Manager.
    /// </summary>
    public static class SettingsInterop
    {
        internal static string SourceName = "Settings";
        public const string DefaultConfigScope = "default";

        public const string LprAssemblyName = "QualaZo.LPR";

        /// <summary>
        /// Initialization function that should be execute only once at the start of the application.
        /// </summary>
        /// <param name="pAssembly">Used to determine the assembly name that the settings will be saved under.</param>
        public static void Init(Assembly pAssembly)
        {
            // This function is a sort of constructor.
            Init(pAssembly, /* pPath = */ null);
        }

        public static void Init(Assembly pAssembly, string pPath)
        {
            SettingsManager.This.Add(pAssembly, /* pCallAssemblySettingsInitializer = */ false);
        }

        public static void Remove(Assembly pAssembly)
        {
            SettingsManager.This.Remove(pAssembly);
        }

        public static void AddInstanceSetting(string settingPathInXml, string settingPathInGui, string xmlFilePath, object instanceObject, object defaultValue)
        {
            SettingsManager.This.AddInstanceSetting(settingPathInXml, settingPathInGui, xmlFilePath, instanceObject, defaultValue);
        }

        public static void UpdateInstanceSetting(string settingPathInXml, string settingPathInGui, string xmlFilePath, object instanceObject, object defaultValue)
        {
            SettingsManager.This.UpdateInstanceSetting(settingPathInXml, settingPathInGui, xmlFilePath, instanceObject, defaultValue);
        }

        public static void RemoveInstanceSetting(object instanceObject)
        {
            SettingsManager.This.RemoveInstanceSetting(instanceObject);
        }

        /// <summary>
        /// Load all assemblies in a specified path, then in its "bin" subdirectory.
        /// </summary>
        /// <param name="pPath">Where do we want to look for assemblies?</param>
        /// <param name="callAssemblySettingsInitializer">Should we call initializer calls with attribute AssemblySettingsInitializer.</param>
        public static void LoadAssembliesInPath(string pPath, bool callAssemblySettingsInitializer = false)
        {
            string[] files = Directory.GetFiles(pPath);
            foreach (string file in files)
            {
                if (file.ToLower().EndsWith(".dll") || file.ToLower().EndsWith(".exe"))
                {
                    try
                    {
                        // Make sure that we only load .NET assemblies.
                        SettingsManager.This.Add(Assembly.LoadFile(file), callAssemblySettingsInitializer);
                    }
                    catch (BadImageFormatException)
                    {
                        // Non managed DLL. Or C++
                    }
                    catch (FileLoadException fileLoadException) // Thrown if the file exists but cannot be opened or the assembly cannot be initialized.
                    {
                        if (fileLoadException.FileName != null && fileLoadException.FileName.StartsWith("QualaZo.Common.Settings", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // A settings assembly with a different version is present in the directory.
                            Log.LogError(SourceName, "QualaZo.Common.Settings.dll exists in the target directory with a different version", null);
                        }
                        else
                        {
                            Log.LogError(SourceName, $"FileLoadException: {fileLoadException.FusionLog}", fileLoadException);
                        }
                    }
                    catch (FileNotFoundException)
                    {
                        // Some dlls might be hooked to other programs. We will ignore them.
                    }
                    catch (ThreadAbortException)
                    {
                        // Going to restart?
                        return;
                    }
                    catch (Exception e)
                    {
                        // If the assembly cannot be loaded, the most common exception that happens is the missing of resources.

                        string innerExceptionMessage = String.Empty;
                        // Useful to see the inner exception.
                        if (e.InnerException != null)
                        {
                            innerExceptionMessage = e.InnerException.Message;
                        }

                        Log.LogWarning(SourceName, string.Format("Failed loading assembly {0}. Inner Exception if any: {1}", file, innerExceptionMessage), e);
                    }
                }
            }

            if (!pPath.EndsWith("\\"))
            {
                pPath += "\\";
            }
            pPath += "bin\\";
            if (Directory.Exists(pPath))
            {
                LoadAssembliesInPath(pPath, callAssemblySettingsInitializer);
            }
        }

        public static void SetSettingValue(string pSettingName, string pValue)
        {
            SettingsManager.This.SetSettingValue(pSettingName, pValue);
        }

        /// <summary>
        /// Saves all the settings.
        /// </summary>
        public static void SaveAll()
        {
            SettingsManager.This.SaveAll();
        }

        /// <summary>
        /// Saves the Setting Manager global settings in a specified file.
        /// </summary>
        /// <param name="path">Path/Filename of the copy of the Settings.</param>
        public static void SaveCopy(string path)
        {
            SettingsManager.This.SaveCopy(path);
        }

        /// <summary>
        /// Load Assembly Settings into an specific Assembly.
        /// </summary>
        /// <param name="assemblyName">The Assembly to change its settings.</param>
        /// <param name="settingsFilename">The filename containing the settings to load into the assembly.</param>
        /// <returns><code>false</code> if the assembly is not initialized, otherwise <code>true</code>.</returns>
        /// <remarks><para>This method can be used to migrate settings from a previous version, or to import user settings.</para></remarks>
        public static bool LoadSettingsIntoAssembly(string assemblyName, string settingsFilename)
        {
            return SettingsManager.This.LoadSettingsIntoAssembly(assemblyName, settingsFilename);
        }
    }
}
