/*
 * Locates files relative to where an assembly was loaded from. The code base URI becomes a local
 * path, and the directory, full-path and file-version helpers all build on that path.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;

namespace QualaZo.Common.Utilities.Assemblies
{
    public static class AssemblyUtil
    {
        public static string AssemblyDirectory(this Assembly assembly)
        {
            // GetDirectoryName yields null for a root path, so the current directory "." is used
            // instead.
            return Path.GetDirectoryName(AssemblyCodeBase(assembly)) ?? ".";
        }

        public static string FullPath(this Assembly assembly, string relativePath)
        {
            return Path.Combine(AssemblyDirectory(assembly), relativePath);
        }

        public static string AssemblyCodeBase(this Assembly assembly)
        {
            // CodeBase is a file URI; LocalPath turns it into an ordinary file system path.
            return new Uri(assembly.GetName().CodeBase).LocalPath;
        }

        public static FileVersionInfo AssemblyFileVersion(this Assembly assembly)
        {
            return FileVersionInfo.GetVersionInfo(AssemblyCodeBase(assembly));
        }

        public static string GetAssemblyPath(string assemblyFileName)
        {
            var thisAssembly = Assembly.GetExecutingAssembly();
            // Candidates are tried in order: beside this assembly, then in its LPR and bin
            // subdirectories. The first file that exists wins, and null comes back when none does.
            return new[] { FullPath(thisAssembly, assemblyFileName), FullPath(thisAssembly, Path.Combine("LPR", assemblyFileName)), FullPath(thisAssembly, Path.Combine("bin", assemblyFileName)) }.FirstOrDefault(File.Exists);
        }
    }
}
