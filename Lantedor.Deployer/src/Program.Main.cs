/*
 * Entry point and trace logging for the deployer. Main first sends Trace output to an execution
 * log beside the executable. It then parses the /i:, /s:, /l:, /t:, /k: and /w: switches from the
 * joined command line into a fixed six-slot array. If a log name was given, Main redirects logging
 * to that file, may wait for a debugger based on a registry value, and then builds and runs a
 * DeployerApp. Logger time-stamps each entry, and its BeginWrite/EndWrite pair puts an action and
 * its status on one line; any exception during setup or the run is logged rather than rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace Lantedor.Deployer
{
    /// <summary>
    /// All output goes through Trace, so it reaches whatever listeners Main or InitializeLogger
    /// installed last, and AutoFlush set in Main writes each entry immediately.
    /// </summary>
    internal static class Logger
    {
        /// <summary>
        /// Only the outer message and stack trace are written, so a chained inner exception does
        /// not appear in the log.
        /// </summary>
        public static void WriteException(Exception exception)
        {
            if (exception == null)
            {
                return;
            }

            Trace.WriteLine(string.Format("[{0}] - Exception: {1}", 
                                            GetTime(),
                                            exception.Message));

            Trace.WriteLine(string.Format("{0}",
                                            exception.StackTrace));
        }

        /// <summary>
        /// The message is always used as a composite format string, even with no args, so any
        /// literal brace in it must be doubled or string.Format throws.
        /// </summary>
        public static void WriteLine(string message, params string[] args)
        {
            Trace.WriteLine(string.Format("[{0}] - {1}",
                                            GetTime(),
                                            string.Format(message, args)));
        }

        /// <summary>
        /// BeginWrite leaves the line open; EndWrite appends the status and ends the line.
        /// </summary>
        public static void BeginWrite(string message, params string[] args)
        {
            Trace.Write(string.Format("[{0}] - {1}", GetTime(), string.Format(message, args)));
        }

        public static void EndWrite(string message, params string[] args)
        {
            Trace.WriteLine(string.Format("{0}", string.Format(message, args)));
        }
        private static string GetTime()
        {
            // Local time with milliseconds, for example 14:03:07.250.
            return DateTime.Now.ToString("HH:mm:ss.fff");
        }
    }

    internal class Program
    {
        private static void OnCurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.WriteException(e.ExceptionObject as Exception);
        }

        private static string FindEventLog(string arguments)
        {
            return FindToken(arguments, "/l:");
        }

        private static string FindInstallationPath(string arguments)
        {
            return FindToken(arguments, "/i:");
        }

        private static string FindWebUpdateUrl(string arguments)
        {
            //Locate the Web Update URL argument
            return FindToken(arguments, "/w:");
        }

        private static string FindProcessIdToKill(string arguments)
        {
            return FindToken(arguments, "/k:");
        }

        private static string FindStatusFile(string arguments)
        {
            return FindToken(arguments, "/s:");
        }

        /// <summary>
        /// Returns the text between the first occurrence of token and the next " /", or the end of
        /// the string, with all double quotes removed; it returns an empty string when the token is
        /// absent. For example, in /i:"C:\App" /s:st.txt the token /i: gives start 0 and end 11, so
        /// Substring(3, 8) yields "C:\App" and then C:\App. Matching is case-sensitive, and a value
        /// that contains " /" is cut at that point.
        /// </summary>
        private static string FindToken(string arguments, string token)
        {
            var start = arguments.IndexOf(token);
            if (start == -1)
            {
                return string.Empty;
            }

            var end = arguments.IndexOf(" /", start + 1);
            if (end == -1)
            {
                end = arguments.Length;
            }

            return arguments.Substring(start + token.Length, end - start - token.Length).Replace("\"", string.Empty);
        }

        private static string FindUpgradeType(string arguments)
        {
            return FindToken(arguments, "/t:");
        }

        private static void InitializeLogger(string filepath)
        {
            // Clearing the listeners stops output to the execution log opened in Main, so later
            // entries go only to the new file.
            Trace.Close();
            Trace.Listeners.Clear();
            Trace.Listeners.Add(new TextWriterTraceListener(filepath));
        }

        private static void CheckIfDebuggerRequired()
        {
            // Check the registry to see if we want to wait for a debugger to attach
            bool waitForDebugger = false;
            // The value named WaitForDebugger is read directly under the root of
            // HKEY_LOCAL_MACHINE, and waiting is enabled only when it is a string containing
            // Lantedor.Deployer.exe.
            string processPath = Registry.LocalMachine.GetValue("WaitForDebugger") as string;
            if (processPath != null)
            {
                if (processPath.Contains("Lantedor.Deployer.exe"))
                    waitForDebugger = true;
            }
            if (waitForDebugger)
            {
                Logger.WriteLine("*** Waiting for a debugger to attach to the application (see: <WaitForDebugger> in PlateReader.config) ***");
                const int maxWaitTimeForDebugger = 60000;
                // The loop polls every 200 ms for up to 60000 ms, which is at most 300 checks, and
                // stops early once a debugger attaches.
                int timeElapsed = maxWaitTimeForDebugger;
                while (timeElapsed > 0 && !Debugger.IsAttached)
                {
                    Thread.Sleep(200);
                    timeElapsed -= 200;
                }
                if (timeElapsed > 0)
                {
                    Logger.WriteLine("*** Debugger attached to the application ***");
                }
                else
                {
                    Logger.WriteLine("*** Timed-out waiting for Debugger to attach to the application. Application will resume ***");
                }
            }

        }
        
        private static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;
            Trace.AutoFlush = true;
            Trace.Listeners.Clear();
            // Until the arguments are parsed, log output goes to Lantedor.Deployer.Execution.log in
            // the application folder.
            Trace.Listeners.Add(new TextWriterTraceListener(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Lantedor.Deployer.Execution.log")));

            try
            {
                // The slots hold, in order: installation path, status file, log name, upgrade
                // type, process to kill and web update URL; a missing switch leaves an empty
                // string in its slot.
                args = ParseArguments(args);
                if (args.Length < 4)
                {
                    return;
                }

                if (!string.IsNullOrEmpty(args[2]))
                {
                    string logFileLocation;
                    // For example, log name deploy.log gives E:\Logs\deploy.log when that folder
                    // exists, and otherwise deploy.log under the installation path.
                    if (Directory.Exists(@"E:\Logs\"))
                    {
                        logFileLocation = @"E:\Logs\";
                    }
                    else
                    {
                        logFileLocation = args[0];
                    }
                    string logPath = Path.Combine(logFileLocation, args[2]);
                    InitializeLogger(logPath);
                }

                CheckIfDebuggerRequired();

                // DeployerApp receives slots 0, 1, 3 and 5: installation path, status file,
                // upgrade type and web update URL.
                var deployer = new DeployerApp(args[0], args[1], args[3], args[5]);
                if (args.Length >= 5)
                {
                    // This receives the /k: value, which is an empty string when the switch is
                    // absent.
                    deployer.AddProcessToKill(args[4]);
                }
                deployer.Run();
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex);
            }
        }
        
        /// <summary>
        /// The runtime has already split the command line and stripped quotes, so the pieces are
        /// joined with spaces before each switch is searched for.
        /// </summary>
        private static string[] ParseArguments(string[] args)
        {
            var s = string.Join(" ", args);
            return new string[]
            {
                FindInstallationPath(s),
                FindStatusFile(s),
                FindEventLog(s),
                FindUpgradeType(s),
                FindProcessIdToKill(s),
                FindWebUpdateUrl(s)
            };
        }
    }
}
