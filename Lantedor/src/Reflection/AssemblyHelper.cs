/*
 * Finds files in a folder by a search pattern, loads each as an assembly and collects every
 * non-abstract type that can be assigned to a given type. GetAssemblies only lists the matching
 * file paths, and GetTypes builds on it by loading each listed file and filtering its types. The
 * overloads without a directory choose a default folder. For listing files that is the AppDomain
 * base directory. For scanning types it is the folder holding this library's own file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Lantedor.Reflection
{
    /// <summary>
    /// AssemblyHelper Class
    /// </summary>
    public static class AssemblyHelper
    {
        /// <summary>
        /// Get the list of assemblies from the current directory which match the specified search pattern
        /// </summary>
        /// <param name="baseDirectory">Base directory</param>
        /// <param name="searchPattern">The search pattern to use for file listing</param>
        /// <returns>List of assemblies as <see cref="AssemblyLookup"/></returns>
        public static IList<AssemblyLookup> GetAssemblies(string baseDirectory, string searchPattern)
        {
            // Directory.GetFiles returns each match prefixed with baseDirectory, so AssemblyName
            // holds a path rather than a bare name, and it throws if the directory does not exist.
            // No match gives an empty list, never null.
            var assemblies = Directory.GetFiles(baseDirectory, searchPattern)
                .Select(dll => new AssemblyLookup
                {
                    AssemblyName = dll
                })
                .ToList();
            return assemblies;
        }

        /// <summary>
        /// Get the list of assemblies from the current directory which match the specified search pattern
        /// </summary>
        /// <param name="searchPattern">The search pattern to use for file listing</param>
        /// <returns>List of assemblies as <see cref="AssemblyLookup"/></returns>
        public static IList<AssemblyLookup> GetAssemblies(string searchPattern)
        {
            return GetAssemblies(AppDomain.CurrentDomain.BaseDirectory, searchPattern);
        }

        /// <summary>
        /// Gets the file path associated with an assembly.
        /// </summary>
        /// <param name="assembly">Assembly we need to know the file path of</param>
        /// <exception cref="ArgumentNullException">assembly is null.</exception>
        /// <returns>The file path associated with the given assembly</returns>
        public static string GetFilePath(Assembly assembly)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException();
            }
            // Note: if you want to get the running (loaded) version instead the one that was used
            // to build the current assembly use the "CodeBase" property instead of "Location"
            var uri = new Uri(assembly.CodeBase);
            return uri.LocalPath;
        }
        /// <summary>
        /// Get the list of reflected types which match the specified search pattern
        /// </summary>
        /// <param name="baseDirectory">Base directory</param>
        /// <param name="searchPattern">The search pattern to use for file listing</param>
        /// <param name="type">The type to be reflected</param>
        /// <returns>List of reflected types</returns>
        public static IList<Type> GetTypes(string baseDirectory, string searchPattern, Type type)
        {
            List<Type> types = new List<Type>();
            IList<AssemblyLookup> assemblies = AssemblyHelper.GetAssemblies(baseDirectory, searchPattern);
            if (assemblies != null && assemblies.Count > 0)
            {
                foreach (AssemblyLookup assembly in assemblies)
                {
                    // Any exception while loading or reading a file, such as a file that is not a
                    // .NET assembly, drops only that file. Scanning goes on with the next file,
                    // and whatever was found so far is returned.
                    try
                    {
                        // AssemblyName already carries the directory, and Path.Combine returns its
                        // second argument unchanged when that argument is rooted.
                        string assemblyPath = Path.Combine(baseDirectory, assembly.AssemblyName);
                        if (File.Exists(assemblyPath))
                        {
                            Assembly loadedAssembly = Assembly.LoadFrom(assemblyPath);
                            foreach (Type t in loadedAssembly.SafeGetTypes())
                            {
                                // Keeps concrete classes and structs assignable to type, including
                                // type itself when it is not abstract. Interfaces count as
                                // abstract, so they are left out. Contains keeps each Type once,
                                // using a linear search of the list.
                                if (!t.IsAbstract && (type.IsAssignableFrom(t) || t.IsSubclassOf(type)) && !types.Contains(t))
                                {
                                    types.Add(t);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return types;
        }
        /// <summary>
        /// Get the list of reflected types which match the specified search pattern
        /// </summary>
        /// <param name="searchPattern">The search pattern to use for file listing</param>
        /// <param name="type">The type to be reflected</param>
        /// <returns>List of reflected types</returns>
        public static IList<Type> GetTypes(string searchPattern, Type type)
        {
            // Uses the folder of the file that holds this library. That folder can differ from the
            // AppDomain base directory used by GetAssemblies(searchPattern).
            string executingAssemblyPath = GetFilePath(Assembly.GetExecutingAssembly());
            string directoryPath = Path.GetDirectoryName(executingAssemblyPath);
            return AssemblyHelper.GetTypes(directoryPath, searchPattern, type);
        }
    }
}
