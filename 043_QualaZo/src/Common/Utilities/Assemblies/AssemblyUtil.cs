using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;

namespace QualaZo.Common.Utilities.Assemblies
{
    public static class AssemblyUtil
    {
        public static string AssemblyDirectory(Assembly assembly)
        {
            return Path.GetDirectoryName(AssemblyCodeBase(assembly)) ?? ".";
        }

        public static string FullPath(Assembly assembly, string relativePath)
        {
            return Path.Combine(AssemblyDirectory(assembly), relativePath);
        }

        public static string AssemblyCodeBase(Assembly assembly)
        {
            return new Uri(assembly.GetName().CodeBase).LocalPath;
        }

        public static FileVersionInfo AssemblyFileVersion(Assembly assembly)
        {
            return FileVersionInfo.GetVersionInfo(AssemblyCodeBase(assembly));
        }

        public static string GetAssemblyPath(string assemblyFileName)
        {
            var thisAssembly = Assembly.GetExecutingAssembly();
            return new[] { FullPath(thisAssembly, assemblyFileName), FullPath(thisAssembly, @"LPR\" + assemblyFileName), FullPath(thisAssembly, @"bin\" + assemblyFileName) }.FirstOrDefault(File.Exists);
        }
    }
}
