using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Lantedor.Diagnostics
{
    /// <summary>
    /// Provides useful machine information. 
    /// </summary>
    public static class TMachineInfo
    {
        /// <summary>
        /// Returns system details
        /// </summary>
        public static string GetInfo()
        {
            var result = new StringBuilder();

            result.AppendFormat("MachineName: {0}\r\n", Environment.MachineName);
            result.AppendFormat("OSVersion: {0}\r\n", Environment.OSVersion);
            result.AppendFormat(".NET Version: {0}\r\n", Environment.Version);

            return result.ToString();
        }

        /// <summary>
        /// Prints the assemblies that depends on the specified assembly
        /// </summary>
        /// <param name="builder">The string builder to write to</param>
        /// <param name="assemblyFilePath">Path of the assembly you want dependencies</param>
        /// <param name="includeSystemAssemblies">Include the system assemblies? Might make the result really UGLY.</param>
        /// <returns>A string like : DwmApi 1.0.0.0\r\n System 2.1.0.0 etc.</returns>
        public static string PrintDependencies(StringBuilder builder, String assemblyFilePath, Boolean includeSystemAssemblies)
        {
            Assembly assemblyInfo;

            try
            {
                assemblyInfo = Assembly.LoadFrom(assemblyFilePath);
            }
            catch (Exception)
            {
                return string.Empty;
            }
            var assemblyNames = assemblyInfo.GetReferencedAssemblies();

            foreach (var assemblyName in assemblyNames.Select(assemblyName => new { assemblyName, name = assemblyName.Name }).Where(a => includeSystemAssemblies || !a.name.ToLower().StartsWith("system.")).Select(a => a.assemblyName))
            {
                builder.AppendFormat("{0} {1}{2}", assemblyName.Name, assemblyName.Version, Environment.NewLine);
            }

            return builder.ToString();
        }
    }
}
