/*
 * Logs errors that reach the application domain without being caught and, when they are not fatal,
 * replaces the memory dumps in a dump folder with a fresh one. HandleUnhandledException must be
 * called once to hook the handler in; after that, the static settings are read each time an error
 * arrives, so they can be changed at any point. Terminating errors are logged and end the process
 * with exit code zero. A separate thread-exception handler logs the error and can stop the process
 * when memory runs out.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Initialization
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using Lantedor.LicensePlateManagement.Logger;
    using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Diagnostics;

    /// <summary>
    /// Represents an unhandled exception handler.
    /// </summary>
    public static class UnhandledExceptionHandler
    {
        /// <summary>
        /// Exit code passed to Environment.Exit when an out-of-memory error stops the process.
        /// </summary>
        private const int OutOfMemoryExitCode = 0x02;

        /// <summary>
        /// Gets or sets the dump folder.
        /// </summary>
        public static string DumpFolder { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to exit the application if an OutOfMemoryException is unhandled.
        /// </summary>
        public static bool ExitOnOutOfMemoryException { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to generate dump files.
        /// </summary>
        public static bool GenerateDumpFiles { get; set; }

        private static string ApplicationName
        {
            // The current domain's friendly name, quoted at the start of every log message.
            get { return AppDomain.CurrentDomain.FriendlyName; }
        }

        /// <summary>
        /// Runs before any member is first used, so dumps are on by default while
        /// ExitOnOutOfMemoryException starts false and DumpFolder starts null.
        /// </summary>
        static UnhandledExceptionHandler()
        {
            // By default, we always generate dump files
            GenerateDumpFiles = true;
        }

        /// <summary>
        /// Registers the unhandled exception handler.
        /// </summary>
        public static void HandleUnhandledException()
        {
            // Each call adds another subscription, so calling this twice would log every error
            // twice.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandlerProc;
        }

        private static void HandleThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // Thread aborts are ignored entirely and are not logged.
            if (!(e.Exception is ThreadAbortException))
            {
                try
                {
                    Log.LogError("Unhandled", "'" + ApplicationName + "' unhandled thread exception.", e.Exception);
                }
                finally
                {
                    // Sits in finally so the exit still happens even if logging throws.
                    if (e.Exception is OutOfMemoryException && ExitOnOutOfMemoryException)
                    {
                        System.Environment.Exit(OutOfMemoryExitCode);
                    }
                }
            }
        }

        private static void UnhandledExceptionHandlerProc(object sender, UnhandledExceptionEventArgs e)
        {
            if (e != null && e.IsTerminating)
            {
                Log.LogError("Unhandled", "'" + ApplicationName + "' unhandled terminating exception.", (e.ExceptionObject as Exception));
                // Exit ends the process here, so terminating errors never reach the dump step
                // below.
                Environment.Exit(0);
            }
            else
            {
                // A null argument is treated as non-terminating and logged with no exception.
                Log.LogError("Unhandled", "'" + ApplicationName + "' unhandled exception.", (e == null ? null : (e.ExceptionObject as Exception)));
            }

            if (GenerateDumpFiles)
            {
                // Both a null and an empty DumpFolder fall back to the working directory.
                string dumpFolder = String.IsNullOrEmpty(DumpFolder) ? Directory.GetCurrentDirectory() : DumpFolder;

                // Clean up previously generated .dmp files
                try
                {
                    // Every .dmp file in the folder is removed, not only those written here; the
                    // outer catch covers a missing or unreadable folder.
                    foreach (string file in Directory.GetFiles(dumpFolder, "*.dmp"))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch
                        {
                            //We don't very care if we can't delete.
                        }
                    }
                }
                catch
                {
                    //We don't very care if we can't delete.
                }

                // Generate .dmp in the dump folder
                string fileName = DumpWriter.CreateFullMiniDump(Process.GetCurrentProcess(), dumpFolder);

                // Log why...
                string message = string.Format("Memory dump created at {0}", fileName);
                Log.LogError("DumpFile", message, null);
            }
        }
    }
}
