/*
 * Lets the current AppDomain load assemblies from an x86 or x64 folder that matches the bitness of
 * the running process. Callers register the folder beside a given assembly, and one lock guards
 * the shared directory list. The resolve handler is attached when the first directory is added.
 * When a load fails, the runtime raises AssemblyResolve, and the handler probes the registered
 * folders in the order they were added.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;

namespace QualaZo.Common.Utilities.Assemblies
{
    /// <summary>
    /// QualaZo Assembly Resolver to properly load x86 and x64 assemblies with AppDomain.ExecuteAssembly.
    /// Add your "x86" and "x64" subdirectories containing your assemblies from your executing assembly directory
    /// 
    /// Usage:
    /// QualaZo.Common.Utilities.Assemblies.PlatformDependantAssemblyResolver.AddFromAssembly(Assembly.GetExecutingAssembly());
    /// </summary>
    public static class PlatformDependantAssemblyResolver
    {
        private static readonly List<string> s_Directories = new List<string>();

        public static void AddFromAssembly(Assembly executingAssembly)
        {
            lock (s_Directories)
            {
                var platformDirectory = PlatformSubDirectory(executingAssembly);
                if (!s_Directories.Contains(platformDirectory))
                {
                    s_Directories.Add(platformDirectory);
                    // Subscribing only on the first entry keeps the handler from being attached
                    // twice when several assemblies register.
                    if (s_Directories.Count == 1)
                    {
                        AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolveHandler;
                    }
                }
            }
        }

        public static string PlatformSubDirectory(Assembly executingAssembly)
        {
            return AssemblyUtil.FullPath(executingAssembly, PlatformSubDirectoryName);
        }

        public static string PlatformSubDirectoryName => IsExecutionPlatformX64() ? "x64" : "x86";

        public static bool IsExecutionPlatformX64()
        {
            // Pointer size is 8 bytes in a 64-bit process and 4 in a 32-bit one, so this reflects
            // the running process, not the operating system.
            return IntPtr.Size == 8;
        }

        private static Assembly AssemblyResolveHandler(object sender, ResolveEventArgs args)
        {
            var assemblyName = new AssemblyName(args.Name);
            // Only the simple name is used, so the requested version, culture and key are not
            // matched against the file found.
            var assemblyFileName = assemblyName.Name + ".dll";

            lock (s_Directories)
            {
                foreach (var directory in s_Directories)
                {
                    var assemblyFilePath = Path.Combine(directory, assemblyFileName);
                    if (File.Exists(assemblyFilePath))
                    {
                        return Assembly.LoadFrom(assemblyFilePath);
                    }
                }
            }

            // Returning null reports that no registered folder held the file, so the load is not
            // satisfied by this handler.
            return null;
        }
    }
}
