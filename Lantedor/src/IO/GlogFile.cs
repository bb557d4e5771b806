/*
 * Writes a crash report for an exception to a new text file with the .glog extension and returns
 * that file's path, or null when nothing was written. The report gathers entry-assembly,
 * environment and current-process details, then the caller's message and the verbose exception
 * text. Files go into a subfolder named after the entry assembly under GlogFolder. The static
 * constructor points GlogFolder at the per-user local application data path, and callers may
 * reassign it before writing. The one-argument overload passes an empty message.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Lantedor.Interop.PInvoke;
using Lantedor.Utils;

namespace Lantedor.IO
{
    public static class GlogFile
    {
        /// <summary>
        /// Root folder for reports; the path is combined inside each call to Write, so a change
        /// affects only later calls.
        /// </summary>
        public static string GlogFolder { get; set; }

        static GlogFile()
        {
            GlogFolder = Application.LocalUserAppDataPath;
        }

        public static string Write(string message, Exception ex)
        {
            // Every failure is swallowed, including I/O errors while creating the folder or the
            // file, so reporting an error does not throw and the caller sees only a null result.
            try
            {
                // With a null exception, or when there is no entry assembly, nothing is written
                // and null is returned.
                if (ex != null)
                {
                    var executingAssembly = System.Reflection.Assembly.GetEntryAssembly();
                    if (executingAssembly != null)
                    {
                        var process = Process.GetCurrentProcess();
                        var stringBuilder = new StringBuilder();
                        string location = executingAssembly.Location;
                        DateTime creationTime = DateTime.Now;
                        // The executable's creation time is reported when its location is known;
                        // an empty location leaves the current time in its place.
                        if (!string.IsNullOrEmpty(location))
                        {
                            creationTime = System.IO.File.GetCreationTime(location);
                        }
                        var guiResourcesGDICount = WindowsAPI.GetGuiResourcesGDICount();
                        var guiResourcesUserCount = WindowsAPI.GetGuiResourcesUserCount();
                        string architecture = "x86";
                        // Pointer size is 8 bytes in a 64-bit process and 4 in a 32-bit one, which
                        // is what picks the label.
                        if (IntPtr.Size == 8)
                        {
                            architecture = "x64";
                        }
                        var workingSet = Environment.WorkingSet;
                        var virtualMemorySize = process.VirtualMemorySize64;
                        stringBuilder.AppendLine("Exception occurred in application {0}", executingAssembly.GetName().Name);
                        stringBuilder.AppendLine("-------------------------------------------------------------------------------");
                        stringBuilder.AppendLine("Assembly: {0}", executingAssembly.FullName);
                        stringBuilder.AppendLine("Executable: {0} (Assembly created at: {1})", executingAssembly.Location, creationTime.ToString("G"));
                        stringBuilder.AppendLine("Command line arguments: {0}", Environment.CommandLine);
                        stringBuilder.AppendLine("Product name: {0}", executingAssembly.GetName().Name);
                        stringBuilder.AppendLine("Product version: {0}", Application.ProductVersion);
                        stringBuilder.AppendLine("Architecture: {0}", architecture);
                        stringBuilder.AppendLine("Culture: {0}", CultureInfo.CurrentCulture.DisplayName);
                        stringBuilder.AppendLine("Operating system: {0}", Environment.OSVersion);
                        stringBuilder.AppendLine("CLR version: {0}", Environment.Version);
                        stringBuilder.AppendLine("Machine name: {0}", Environment.MachineName);
                        stringBuilder.AppendLine("User name: {0}", Environment.UserName);
                        stringBuilder.AppendLine("Domain name: {0}", Environment.UserDomainName);
                        stringBuilder.AppendLine("Processor count: {0}", Environment.ProcessorCount);
                        stringBuilder.AppendLine("Visual styles: {0}", Application.RenderWithVisualStyles);
                        stringBuilder.AppendLine("Current directory: {0}", Environment.CurrentDirectory);
                        stringBuilder.AppendLine("Physical memory: {0} ({1} bytes)", Utilities.FormatFileSize(workingSet), workingSet);
                        stringBuilder.AppendLine("Virtual memory: {0} ({1} bytes)", Utilities.FormatFileSize(virtualMemorySize), virtualMemorySize);
                        stringBuilder.AppendLine("Process name: {0}", process.ProcessName);
                        stringBuilder.AppendLine("Process id: {0}", process.Id);
                        stringBuilder.AppendLine("Process priority: {0}", process.PriorityClass);
                        stringBuilder.AppendLine("Thread count: {0}", process.Threads.Count);
                        stringBuilder.AppendLine("GDI objects count: {0}", guiResourcesGDICount);
                        stringBuilder.AppendLine("User objects count: {0}", guiResourcesUserCount);
                        stringBuilder.AppendLine("Handle count: {0}", process.HandleCount);
                        stringBuilder.AppendLine("CPU time: {0}", process.TotalProcessorTime);
                        stringBuilder.AppendLine("Start time: {0}", process.StartTime.ToString("MMMM dd, yyyy - HH:mm:ss"));
                        stringBuilder.AppendLine("Local time: {0}", DateTime.Now.ToString("MMMM dd, yyyy - HH:mm:ss"));
                        stringBuilder.AppendLine("Local time zone: {0}", TimeZoneInfo.Local);
                        stringBuilder.AppendLine("-------------------------------------------------------------------------------");
                        stringBuilder.AppendLine("Message: {0}", message);
                        stringBuilder.Append($"Exception:\r\n{ex.ToVerboseString()}");
                        var name = executingAssembly.GetName().Name;
                        // The sortable "s" format gives yyyy-MM-ddTHH:mm:ss; removing the T and
                        // the colons leaves yyyy-MM-ddHHmmss, a name made only of digits and
                        // hyphens that sorts by time and holds no characters invalid in file
                        // names.
                        var baseName = DateTime.Now.ToString("s").Replace("T", string.Empty).Replace(":", string.Empty);
                        var fileName = baseName + ".glog";
                        var path = Path.Combine(GlogFolder, name);
                        var text = Path.Combine(path, fileName);
                        // Reports written within the same second share a base name, so the plain
                        // name is tried first and then suffixes _1, _2 and upward until an unused
                        // name turns up. When the folder does not exist yet, the first probe
                        // already fails and the search ends at once.
                        for (var i = 1; System.IO.File.Exists(text); i++)
                        {
                            text = Path.Combine(path, baseName + "_" + i + ".glog");
                        }
                        // The folder is created only after the name search, because File.Exists
                        // can answer false without it.
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                        System.IO.File.WriteAllText(text, stringBuilder.ToString());
                        return text;
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static string Write(Exception ex)
        {
            return Write(string.Empty, ex);
        }
    }
}
