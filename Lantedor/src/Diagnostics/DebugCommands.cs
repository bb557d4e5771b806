/*
 * Gathers runtime diagnostics for the running program and for the machine, and writes them as
 * plain text lines to DebugMethodContext.Output. Every public command except Init carries the same
 * UserCommand id and a DebugMethod attribute, and each one works on its own without touching
 * fields of this class. The memory commands all go through WriteProcessMemoryStatus, which turns
 * byte counts into megabytes with ConvertBytesToMegabytes. The two configuration commands change a
 * static flag and a logger subscription together, so the Enable and Disable calls are meant to be
 * used as a pair.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Lantedor.Diagnostics.DeadCodeDebug;
using Lantedor.Diagnostics.Dump;
using Lantedor.Diagnostics.Logging;
using Lantedor.Diagnostics.Logging.Core;
using Lantedor.Diagnostics.Net;
using Lantedor.Configuration.Core;
using System.Security.Principal;
using System.Threading;

namespace Lantedor.Diagnostics
{
    /// <summary>
    /// Provides generic debug commands that could be logged via DebugMethodForm.
    /// </summary>
    public class DebugCommands
    {
        #region Constants

        /// <summary>
        /// This value is the argument of every UserCommand attribute in the class, so all commands
        /// here share one command id.
        /// </summary>
        private const string UserCommandId = "Generic debug commands";

        #endregion

        #region Public method

        /// <summary>
        /// Initializes generic debug commands in DebugMethodForm.
        /// </summary>
        public void Init()
        {
        }

        /// <summary>
        /// Creates a memory dump of this process and write it in a temporary location.
        /// </summary>
        /// <param name="dumpHeap">True to dump the heap, false otherwise</param>
        [UserCommand(UserCommandId)]
        [DebugMethod]
        public void CreateDump(bool dumpHeap)
        {
            // A failed dump is reported as an output line instead of being rethrown, so the caller
            // only ever receives text from this command.
            try
            {
                DebugMethodContext.Output.AppendLine("Creating dump file ...");

                // Passes the id of this process; with no path argument, DumpWriter picks where the
                // dump file goes.
                DumpWriter.CreateDump(Process.GetCurrentProcess().Id, dumpHeap, false);

                DebugMethodContext.Output.AppendLine("Dump file was created successfully.");
            }
            catch (Exception ex)
            {
                DebugMethodContext.Output.AppendLine("Exception : " + ex.Message);
            }
        }

        /// <summary>
        /// Creates a memory dump of this process and write it in specified path.
        /// </summary>
        /// <param name="pathToDump">File path where to save dump</param>
        /// <param name="dumpHeap">True to dump the heap, false otherwise</param>
        [UserCommand(UserCommandId)]
        [DebugMethod]
        public void CreateDumpAndSpecifyPath(string pathToDump, bool dumpHeap)
        {
            try
            {
                DebugMethodContext.Output.AppendLine("Creating dump file ...");

                // Same as CreateDump, except that the caller's path is passed through to
                // DumpWriter.
                DumpWriter.CreateDump(Process.GetCurrentProcess().Id, dumpHeap, false, pathToDump);

                DebugMethodContext.Output.AppendLine("Dump file was created successfully.");
            }
            catch (Exception ex)
            {
                DebugMethodContext.Output.AppendLine("Exception : " + ex.Message);
            }
        }

        /// <summary>
        /// Calls the GarbageCollector method and wait for all finalizers to finish their job.
        /// </summary>
        [UserCommand(UserCommandId)]
        [DebugMethod]
        public void ForceGcCollect()
        {
            // The first collection queues unreachable objects that have finalizers, the wait lets
            // those finalizers run, and the second collection can then reclaim the objects they
            // released.
            GcCollect();

            DebugMethodContext.Output.AppendLine("Calling GC.WaitForPendingFinalizers()...");
            GC.WaitForPendingFinalizers();
            DebugMethodContext.Output.AppendLine("GC.WaitForPendingFinalizers() called.");

            GcCollect();
        }

        /// <summary>
        /// Calls the GarbageCollector method.
        /// </summary>
        [UserCommand(UserCommandId)]
        [DebugMethod]
        public void GcCollect()
        {
            DebugMethodContext.Output.AppendLine("Calling GC.Collect()...");
            GC.Collect();
            DebugMethodContext.Output.AppendLine("GC.Collect() called.");
        }

        /// <summary>
        /// List all threads in the current process.
        /// </summary>
        [UserCommand(UserCommandId)]
        [DebugMethod]
        public void ListAllCurrentProcessThreads()
        {
            // Process.Threads lists operating-system threads, so the ids printed below are OS
            // thread ids rather than managed thread ids.
            Process currentProcess = Process.GetCurrentProcess();

            DebugMethodContext.Output.AppendLine(@"---------------------------------------");
            DebugMethodContext.Output.AppendLine(@"Current process threads ");
            DebugMethodContext.Output.AppendLine(@"ID" + "\t" + @"Priority" + "\t" + @"State");
            DebugMethodContext.Output.AppendLine(@"---------------------------------------");

            foreach (ProcessThread thread in currentProcess.Threads)
            {
                // Each row is tab separated to line up under the ID, Priority and State header
                // written above.
                DebugMethodContext.Output.AppendLine(thread.Id + "\t" + thread.CurrentPriority + "\t" + thread.ThreadState);
            }
        }

        /// <summary>
        ///  List memory status for all processes.
        /// </summary>
        [UserCommand(UserCommandId)]
        [DebugMethod]
        public void ListAllProcessesMemoryStatus()
        {
            Process[] processes = Process.GetProcesses();

            foreach (Process proc in processes)
            {
                // Each process gets its own try block, so a process that cannot be read, or that
                // exits between the listing and the lookup, adds an exception line and the loop
                // goes on to the next one.
                try
                {
                    WriteProcessMemoryStatus(proc.Id);
                }
                catch (Exception ex)
                {
                    DebugMethodContext.Output.AppendLine("Exception : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// List all processes PID and name.
        /// </summary>
        [UserCommand(UserCommandId)]
        [DebugMethod]
        public void ListAllProcessName()
        {
            Process[] procs = Process.GetProcesses();

            DebugMethodContext.Output.AppendLine(@"---------------------------------------");
            DebugMethodContext.Output.AppendLine(@"Process IDs and names");
            DebugMethodContext.Output.AppendLine(@"---------------------------------------");

            foreach (Process p in procs)
            {
                DebugMethodContext.Output.AppendLine(p.Id + "\t" + p.ProcessName);
            }
        }

        /// <summary>
        /// List all active socket connections form current process.
        /// </summary>
        [UserCommand(UserCommandId)]
        [DebugMethod]
        public void ListAllSocketConnectionsFromCurrentProcess()
        {
            // The collection starts empty and is filled first with TCP entries and then with UDP
            // entries, so the output shows all TCP rows before the UDP rows.
            NetworkConnectionCollection connections = new NetworkConnectionCollection();
            connections.GetTcpConnections();
            connections.GetUdpConnections();
            int count = 0;

            DebugMethodContext.Output.AppendLine(@"------------------------------------------------------------");
            DebugMethodContext.Output.AppendLine(@"PID, Local address, Remote address, Protocol, State");
            DebugMethodContext.Output.AppendLine(@"------------------------------------------------------------");

            foreach (NetworkConnection connection in connections)
            {
                try
                {
                    // Compares the two ids as strings so that only connections owned by this
                    // process are printed and counted.
                    if (connection.PID.ToString() == Process.GetCurrentProcess().Id.ToString())
                    {
                        DebugMethodContext.Output.AppendLine(connection.PID + ", " + connection.LocalAddress + ", " + connection.RemoteAddress + ", " + connection.Protocol + ", " + connection.State);
                        count++;
                    }
                }
                catch
                {
                    // A failure while reading one entry is reported and that entry is skipped, and
                    // it does not add to the count.
                    DebugMethodContext.Output.AppendLine("Error while retreiving connection informations.");
                }
            }
            // The count covers only the rows printed for this process, not every connection in the
            // collection.
            DebugMethodContext.Output.AppendLine("Count : " + count);
        }

        /// <summary>
        /// List CPU usage by process.
        /// </summary>
        [UserCommand(UserCommandId)]
        [DebugMethod]
        public void ListCpuUsageByProcess()
        {
            PerformanceCounter PerfCounter;
            Process[] currentRunningProcesses = Process.GetProcesses();

            DebugMethodContext.Output.AppendLine(@"---------------------------------------");
            DebugMethodContext.Output.AppendLine(@"ID" + "\t" + @"CPU%" + "\t" + @"Name");
            DebugMethodContext.Output.AppendLine(@"---------------------------------------");

            foreach (Process p in currentRunningProcesses)
            {
                String pName = p.ProcessName;

                // The process named Idle is skipped, so no counter is created for it.
                if (pName != "Idle")
                {
                    // The counter instance is chosen by process name, not by id, so each counter
                    // is created for the name of the current loop entry.
                    PerfCounter = new PerformanceCounter("Process", "% Processor Time", pName);

                    try
                    {
                        // A rate counter returns 0 on its first sample, so this call only sets the
                        // starting point for the next one.
                        PerfCounter.NextValue();

                        // The one-second pause makes the second sample an average over that
                        // second, and it also means the command takes about one second for each
                        // listed process.
                        System.Threading.Thread.Sleep(1000);

                        // The value is rounded to two decimals; for a process busy on several
                        // cores it can be above 100, because this counter adds up the time spent
                        // on all processors.
                        DebugMethodContext.Output.AppendFormat("{0}\t{1}\t{2}\r\n", p.Id, Math.Round(PerfCounter.NextValue(), 2), p.ProcessName);
                    }
                    catch (Exception ex)
                    {
                        DebugMethodContext.Output.AppendLine(p.Id + "\t" + "Exception : " + ex.Message);
                    }
                    finally
                    {
                        // The counter is disposed in the finally block, so it is released even
                        // when sampling throws.
                        PerfCounter.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// List the current process memory status.
        /// </summary>
        [UserCommand(UserCommandId)]
        [DebugMethod]
        public void ListCurrentProcessMemoryStatus()
        {
            WriteProcessMemoryStatus(Process.GetCurrentProcess().Id);
        }

        /// <summary>
        /// List all assemblies loaded in the current appdomain.
        /// </summary>
        [UserCommand(UserCommandId)]
        [DebugMethod]
        public void ListLoadedAssembliesInCurrentAppDomain()
        {
            Assembly[] loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();

            DebugMethodContext.Output.AppendLine(@"-------------------------------------------------");
            DebugMethodContext.Output.AppendLine(@"AppDomain : " + AppDomain.CurrentDomain.FriendlyName);
            // The header states how many assemblies are loaded before ListAssemblies writes two
            // lines for each of them.
            DebugMethodContext.Output.AppendFormat("{0} assemblies loaded : \r\n", loadedAssemblies.Length);
            DebugMethodContext.Output.AppendLine(@"-------------------------------------------------");
            ListAssemblies(loadedAssemblies);

            // Displays the currently executing assembly for the current domain.
            DebugMethodContext.Output.AppendLine("\nThe currently executing assembly for this domain is:");
            // The executing assembly here is the one that contains this class, not the
            // application's entry assembly.
            DebugMethodContext.Output.AppendLine(Assembly.GetExecutingAssembly().CodeBase);
            DebugMethodContext.Output.AppendLine(Assembly.GetExecutingAssembly().FullName);
        }

        /// <summary>
        /// List OS Informations.
        /// </summary>
        [UserCommand(UserCommandId)]
        [DebugMethod]
        public void ListOsInfos()
        {
            DebugMethodContext.Output.AppendLine(@"---------------------------------------");
            DebugMethodContext.Output.AppendLine(@"OS Name, Version & Product Type");
            DebugMethodContext.Output.AppendLine(@"---------------------------------------");
            DebugMethodContext.Output.AppendFormat("OS Name: Microsoft {0} \r\n", AdvancedOSInfo.GetOSName());
            DebugMethodContext.Output.AppendFormat("OS Version: {0} \r\n", AdvancedOSInfo.OSVersion);
            DebugMethodContext.Output.AppendFormat("OS Service Pack: {0} \r\n", AdvancedOSInfo.GetOSServicePack());
            DebugMethodContext.Output.AppendFormat("OS Product Type: {0} \r\n", AdvancedOSInfo.GetOSProductType());
        }

        /// <summary>
        /// List current thread pool information.
        /// </summary>
        [UserCommand(UserCommandId)]
        [DebugMethod]
        public void ListThreadPoolInformation()
        {
            int worker;
            int io;
            int pid;
            string name;

            // The Process object is disposed as soon as its id and name have been copied into
            // locals.
            using (Process proc = Process.GetCurrentProcess())
            {
                pid = proc.Id;
                name = proc.ProcessName;
            }

            // Available threads are the pool maximum minus the threads currently busy, so
            // comparing them with the maximums printed next shows how loaded the pool is.
            ThreadPool.GetAvailableThreads(out worker, out io);

            DebugMethodContext.Output.AppendLine(@"-------------------------------------------------");
            DebugMethodContext.Output.AppendLine(@"General information on this machine thread pool");
            DebugMethodContext.Output.AppendLine(@"-------------------------------------------------");
            DebugMethodContext.Output.AppendLine($"Process: {name} ({pid})");
            DebugMethodContext.Output.AppendLine(@"Number of available worker threads : " + worker);
            DebugMethodContext.Output.AppendLine(@"Number of available aynchronous I/O threads : " + io);

            // The same two variables are reused, so each pair of lines prints the values from the
            // call just before it.
            ThreadPool.GetMaxThreads(out worker, out io);

            DebugMethodContext.Output.AppendLine(@"Maximum number of concurrent worker threads : " + worker);
            DebugMethodContext.Output.AppendLine(@"Maximum number of concurrent aynch. I/O threads : " + io);

            // The minimums are the numbers of threads the pool creates on demand before it begins
            // delaying new thread creation.
            ThreadPool.GetMinThreads(out worker, out io);

            DebugMethodContext.Output.AppendLine(@"Number of idle maintained worker threads : " + worker);
            DebugMethodContext.Output.AppendLine(@"Number of idle maintained aynch. I/O threads : " + io);

            DebugMethodContext.Output.AppendLine(@"Number of idle maintained worker threads : " + worker);
            DebugMethodContext.Output.AppendLine(@"Number of idle maintained aynch. I/O threads : " + io);
        }

        /// <summary>
        /// List current user security privileges.
        /// </summary>
        [UserCommand(UserCommandId)]
        [DebugMethod]
        public void ListUserSecurityPrivileges()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();

            DebugMethodContext.Output.AppendLine(@"---------------------------------------");
            DebugMethodContext.Output.AppendLine(@"Current logged on user informations : ");
            DebugMethodContext.Output.AppendLine(@"---------------------------------------");

            // If no identity is returned, only the header and a short message are written and no
            // role checks are made.
            if (identity != null)
            {
                // The role checks test the groups in the current user's Windows token for the
                // built-in Administrator and PowerUser roles.
                WindowsPrincipal principal = new WindowsPrincipal(identity);

                DebugMethodContext.Output.AppendLine(@"User name : " + identity.Name);
                DebugMethodContext.Output.AppendLine(@"Authentication type : " + identity.AuthenticationType);
                DebugMethodContext.Output.AppendLine(@"System Account : " + identity.IsSystem);
                DebugMethodContext.Output.AppendLine(@"Is Guest : " + identity.IsGuest);
                DebugMethodContext.Output.AppendLine(@"Is Administrator : " + principal.IsInRole(WindowsBuiltInRole.Administrator));
                DebugMethodContext.Output.AppendLine(@"Is power user : " + principal.IsInRole(WindowsBuiltInRole.PowerUser));
            }
            else
            {
                DebugMethodContext.Output.AppendLine(@"Unable to retrieve current WindowsIdentity ");
            }
        }

        /// <summary>
        /// Enables configuration changes tracing.
        /// </summary>
        /// <remarks>
        /// When this method is called, the ConfigurationElement.TracesEnabled property is set to true,
        /// and we start listening to ConfigurationElement related log messages.
        /// When tracing is enabled, the ConfigurationElement class logs all changes made to a configuration.
        /// Please note that this method should only bue used in development context, because
        /// it could degrade performance.
        /// </remarks>
        [UserCommand(UserCommandId)]
        [DebugMethod(DisplayName = "Enable configuration change traces")]
        public void EnableConfigurationChangeLogging()
        {
            // The flag makes ConfigurationElement produce its change traces, and the subscription,
            // filtered by the type's full name at every severity, makes those traces reach the
            // debug output.
            ConfigurationElement.TracesEnabled = true;
            DebugMethodContext.SubscribeLogger(LogSeverity.All, typeof(ConfigurationElement).FullName);
            DebugMethodContext.Output.AppendLine("Configuration changes traces enabled, please check diagnostic tab");
        }

        /// <summary>
        /// Disables configuration changes tracing.
        /// </summary>
        /// <remarks>
        /// When this method is called, the ConfigurationElement.TracesEnabled property is set to false,
        /// and we stop listening to ConfigurationElement related log messages.
        /// </remarks>
        [UserCommand(UserCommandId)]
        [DebugMethod(DisplayName = "Disable configuration change traces")]
        public void DisableConfigurationChangeLogging()
        {
            ConfigurationElement.TracesEnabled = false;
            // This reverses EnableConfigurationChangeLogging, using the same severity and logger
            // name so that the same subscription is removed.
            DebugMethodContext.UnsubscribeLogger(LogSeverity.All, typeof(ConfigurationElement).FullName);
            DebugMethodContext.Output.AppendLine("Configuration changes traces disabled, please check diagnostic tab");
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Divides by 1024 twice; for example, 1,572,864 bytes gives 1,536 KB and then 1.5 MB.
        /// </summary>
        private static double ConvertBytesToMegabytes(long bytesIn)
        {
            // The division is done in single precision because of the float literals, and the
            // result is widened to double on return.
            return ((bytesIn / 1024f) / 1024f);
        }

        private static void ListAssemblies(Assembly[] asms)
        {
            foreach (Assembly x in asms)
            {
                // CodeBase gives the location the assembly was loaded from, and FullName adds its
                // name, version, culture and public key token.
                DebugMethodContext.Output.AppendLine(x.CodeBase);//Where assembly from
                DebugMethodContext.Output.AppendLine(x.FullName + "\n");//Full name of assembly
            }
        }

        /// <summary>
        /// Write process memory status
        /// </summary>
        /// <param name="id">Process id</param>
        private void WriteProcessMemoryStatus(int id)
        {
            // GetProcessById throws if no process has this id; ListAllProcessesMemoryStatus
            // catches that for each process.
            Process proc = Process.GetProcessById(id);

            DebugMethodContext.Output.AppendLine(@"-------------------------------------------------");
            DebugMethodContext.Output.AppendLine(@"Process (" + proc.ProcessName + @", ID: " + proc.Id + @") memory status");
            // Responding looks at the process's main window, so the warning only appears for a
            // process whose window has stopped responding.
            if (!proc.Responding)
            {
                DebugMethodContext.Output.AppendLine("This process is NOT responding");
            }
            DebugMethodContext.Output.AppendLine(@"-------------------------------------------------");
            // Each figure is converted to megabytes and rounded to two decimals, so a working set
            // of 1,572,864 bytes is printed as 1.5 MB.
            DebugMethodContext.Output.AppendLine(@"Physical memory allocated : " + "\t" + Math.Round(ConvertBytesToMegabytes(proc.WorkingSet64), 2) + @" MB");
            DebugMethodContext.Output.AppendLine(@"Peak physical memory used : " + "\t" + Math.Round(ConvertBytesToMegabytes(proc.PeakWorkingSet64), 2) + @" MB");
            DebugMethodContext.Output.AppendLine(@"Virtual memory allocated : " + "\t" + Math.Round(ConvertBytesToMegabytes(proc.VirtualMemorySize64), 2) + @" MB");
            DebugMethodContext.Output.AppendLine(@"Peak virtual memory used : " + "\t" + Math.Round(ConvertBytesToMegabytes(proc.PeakVirtualMemorySize64), 2) + @" MB");
            DebugMethodContext.Output.AppendLine(@"Paged memory allocated : " + "\t" + Math.Round(ConvertBytesToMegabytes(proc.PagedMemorySize64), 2) + @" MB");
            DebugMethodContext.Output.AppendLine(@"Peak paged memory used : " + "\t" + Math.Round(ConvertBytesToMegabytes(proc.PeakPagedMemorySize64), 2) + @" MB");
            DebugMethodContext.Output.AppendLine(@"Non-Paged memory allocated : " + "\t" + Math.Round(ConvertBytesToMegabytes(proc.NonpagedSystemMemorySize64), 2) + @" MB");
        }

        #endregion
    }
}
