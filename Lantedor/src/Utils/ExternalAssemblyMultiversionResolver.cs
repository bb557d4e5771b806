/*
 * Handles `AssemblyResolve` by mapping a versioned request to `External/<version>/<Name>.dll` and
 * loading that file if it exists. Otherwise, or if anything throws, it returns null.
 */
using System;
using System.IO;
using System.Reflection;

namespace Lantedor.Utils
{
    /// <summary>
    /// Helper class to find external assemblies 
    /// </summary>
    public static class ExternalAssemblyMultiversionResolver
    {
        /// <summary>
        /// Path to MultiVersionAssemblies
        /// </summary>
        public static readonly string MultiVersionAssembliesPath =
            Path.Combine(Utilities.GetCurrentProcessBinariesPath(), "MultiVersionAssemblies");

        /// <summary>
        /// Path to MultiVersionExternalAssemblies 
        /// </summary>
        public static readonly string MultiVersionExternalAssembliesPath =
            Path.Combine(MultiVersionAssembliesPath, "External");

        /// <summary>
        /// Method used to subscribe to the AppDomain.CurrentDomain AssemblyResolve event
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            Assembly myAssembly = null;
            try
            {
                var assemblyName = new AssemblyName(e.Name);
                // A name without a version cannot select a version folder, so the request is left
                // unresolved.
                if (assemblyName.Version == null)
                    return null;

                var fileName = string.Format("{0}.dll", assemblyName.Name);
                var assemblyFilePath = Path.Combine(MultiVersionExternalAssembliesPath, assemblyName.Version.ToString(), fileName);
                var fileInfo = new FileInfo(assemblyFilePath);

                if (fileInfo.Exists)
                {
                    myAssembly = Assembly.LoadFrom(fileInfo.FullName);
                }
            }
            catch { }
            // Null tells the runtime this handler did not resolve the assembly.
            return myAssembly;
        }
    }
}
