/*
 * Copies a resource embedded in an assembly to a file on disk, and finds the folder an assembly
 * was loaded from. The resource is matched by name without regard to case. Its stream is then
 * copied asynchronously into a newly created file at the given path.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Helpers
{
    public static class EmbeddedResources
    {
        public static async Task ExtractResourceToFile(Assembly assembly, string resourceName, string extractionPath)
        {
            string fullResourceName = string.Empty;

            // Resource name is case specific.
            string[] resourceNames = assembly.GetManifestResourceNames();
            // The loop does not stop at the first match, so when several names differ only in
            // case, the last one listed wins.
            foreach (string resource in resourceNames)
            {
                if (resourceName.Equals(resource, StringComparison.InvariantCultureIgnoreCase))
                {
                    fullResourceName = resource;
                }                    
            }

            // An unmatched name throws before any file is created, leaving the extraction path
            // untouched.
            if (string.IsNullOrEmpty(fullResourceName))
                throw new Exception(string.Format("Could not extract resource {0}.", resourceName));

            // File.Create replaces any existing file at the extraction path, and the file is
            // created before the stream is checked.
            using (FileStream fileStream = File.Create(extractionPath))
            {
                using (Stream certificateStream = assembly.GetManifestResourceStream(fullResourceName))
                {
                    if(certificateStream == null)
                        throw new Exception(string.Format("Could not extract resource {0}.", resourceName));

                    // ConfigureAwait(false) lets the copy resume without the caller's
                    // synchronization context.
                    await certificateStream.CopyToAsync(fileStream).ConfigureAwait(false);
                }
            }
        }

        public static string GetAssemblyBasePath(Assembly assembly)
        {
            // Returns the directory of the assembly's Location, such as the folder holding its
            // DLL.
            return Path.GetDirectoryName(assembly.Location);
        }
    }
}
