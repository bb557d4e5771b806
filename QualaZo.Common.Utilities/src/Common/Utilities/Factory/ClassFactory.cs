using System;
using System.IO;
using System.Linq;
using System.Reflection;
using QualaZo.Common.Utilities.Assemblies;
using QualaZo.Common.Utilities.Messages;

namespace QualaZo.Common.Utilities.Factory
{
    /// <summary>
    /// Creates the implementation of T held by a plug-in assembly found by its file name beside
    /// this assembly (or in its LPR or bin folder).
    /// </summary>
    public static class ClassFactory<T>
        where T : class
    {
        /// <summary>
        /// Loads the assembly and creates its first concrete class (public or not) implementing T,
        /// with the constructor matching args. Returns null when the assembly is absent, holds no
        /// such class or fails to load or construct it; the failure is logged.
        /// </summary>
        public static T Create(string dllName, object[] args = null)
        {
            var dllPath = AssemblyUtil.GetAssemblyPath(dllName);
            if (dllPath == null)
            {
                return null;
            }

            try
            {
                // Native libraries the plug-in depends on are looked for in its own folder (Windows only).
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    Kernel32.SetDllDirectory(Path.GetDirectoryName(Path.GetFullPath(dllPath)));
                }

                var assembly = Assembly.LoadFrom(dllPath);
                var type = assembly.GetTypes().FirstOrDefault(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && typeof(T).IsAssignableFrom(t));
                if (type == null)
                {
                    return null;
                }
                return (T)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
            }
            catch (Exception exception)
            {
                Log.LogError("ClassFactory", string.Format("Cannot create {0} from {1}", typeof(T).FullName, dllPath), exception);
                return null;
            }
        }
    }
}
