/*
 * Runs a Windows service that takes text commands over a named pipe, one command per line, and
 * writes one reply line for each. OnStart sets up logging, starts a prerequisite service, then
 * creates one shared device object and a fixed pool of threads, each looping on its own instance
 * of the pipe. Each received line goes through ParsePipeCommand, which splits "Name(a,b)" into a
 * name and comma-separated arguments, looks the name up in a static table and calls the matching
 * callback under one lock, so callbacks run one at a time. OnStop clears the run flag, wakes the
 * blocked threads by connecting to them, joins them and then disposes the device object. A
 * callback replies with a value string, an empty string for argument counts it doesn't accept, or
 * a line starting with "Error:".
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Lantedor.Sharp.Hal.Io;

namespace Lantedor.Sharp.Hal
{
    /// <summary>
    /// State is shared between the service-control callbacks (OnStart, OnStop) and the pipe threads
    /// only through m_serverThreadRun, m_serverThread and the static s_sharpEvo.
    /// </summary>
    public class Server : ServiceBase
    {
        private const string LoggerSource = "Sharp HAL";
        private const string LoggerVerboseSource = "Sharp HAL (Verbose)";
        /// <summary>
        /// This one count sets the number of pipe threads, the maximum number of server instances
        /// passed to each NamedPipeServerStream, the number of wake-up connections made in
        /// StopServerThreads and the number of start attempts in OnStart.
        /// </summary>
        private const int NumberOfThreads = 5;

        /// <summary>
        /// Holds one thread per pipe instance and stays null until StartServerThread runs, which
        /// StopServerThreads checks before joining.
        /// </summary>
        private Thread[] m_serverThread;
        /// <summary>
        /// Volatile so pipe threads see the false written by StopServerThreads without a stale
        /// cached value; it is checked at the top of each accept loop, right after a connection
        /// arrives and before each command is read.
        /// </summary>
        private volatile bool m_serverThreadRun;

        /// <summary>
        /// Static because every callback is static and reaches the device only through this field;
        /// StartServerThread replaces it on each start attempt.
        /// </summary>
        private static SharpEvo s_sharpEvo = null;

        /// <summary>
        /// Separates values inside one reply, for example relay states or aux inputs.
        /// </summary>
        public const string Separator = "|";
        /// <summary>
        /// Separates the entries of list replies; a real line break can't be used because each
        /// reply must stay one line.
        /// </summary>
        public const string NewLine = ",";

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Event log used by the pipe threads and the stop logic, separate from the Log adapter set
        /// up in OnStart.
        /// </summary>
        private System.Diagnostics.EventLog LogEventLog;

        /// <summary>
        /// Maps the exact, case-sensitive command name to its callback, and some names share a
        /// callback: "GetRelay" and "GetRelays" both map to GetRelays, and "Reboot" maps to
        /// Shutdown. The table is only read after initialization, so the pipe threads can look it
        /// up concurrently, and it also serves as the lock object in ParsePipeCommand.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, MethodDelegate> s_Commands = new System.Collections.Generic.Dictionary<string, MethodDelegate>()
        {
            { "GetVersion", GetVersion },
            { "SetEnableWatchdog", SetEnableWatchdog },
            { "GetEnableWatchdog", GetEnableWatchdog },
            { "SetStatusLedCovertMode", SetStatusLedCovertMode },
            { "GetStatusLedCovertMode", GetStatusLedCovertMode },
            { "SetStatusLedFocusMode", SetStatusLedFocusMode },
            { "GetStatusLedFocusMode", GetStatusLedFocusMode },
            { "SetStatusLedUpdateMode", SetStatusLedUpdateMode },
            { "GetStatusLedUpdateMode", GetStatusLedUpdateMode },
            { "GetStatusPlatereader", GetStatusPlatereader },
            { "SetStatusPlatereader", SetStatusPlatereader },
            { "SetEnableHealthMonitor", SetHealthMonitorMode },
            { "GetEnableHealthMonitor", GetHealthMonitorMode },
            { "GetIllumID", GetIllumId },
            { "Reboot", Shutdown },
            { "HoldReboot", HoldShutdown },
            { "CancelHoldReboot", CancelHoldShutdown },
            { "GetAuxInputStates", GetAuxInputStates },
            { "GetCameraSerialNumber", GetCameraSerialNumber },
            { "SetCameraSerialNumber", SetCameraSerialNumber },
            { "SetRelay", SetRelay },
            { "GetRelay", GetRelays },
            { "GetRelays", GetRelays },
            { "GetFirmwareVersions", GetFirmwareVersions },
            { "StartCameraLocate", StartCameraLocate },
            { "GetMonitorData", GetMonitorData },
            { "SetEvoInterfaceInfo", SetEvoInterfaceInfo },
            { "SetFrameRate", SetFrameRate },
            { "GetFrameRate", GetFrameRate },
            { "GetButtonStatus", GetButtonStatus },
            { "GetLedStatus", GetLedStatus },
            { "GetIlluminatorPulseDurationMax", GetIlluminatorPulseDurationMax },
            { "GetIlluminatorConsecutivePulsesSumDurationsMax", GetIlluminatorConsecutivePulsesSumDurationsMax },
            { "SetBiosWriteEnable", SetBiosWriteEnable },
            { "GetBiosWriteEnable", GetBiosWriteEnable }
        };

        /// <summary>
        /// Only builds the event log component; the logger, the device object and the threads are
        /// set up in OnStart.
        /// </summary>
        public Server()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The logger is installed first so that every later step, including a failing start, can
        /// log.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Ok, initialise the logger
            Log.SetLog(new LogAdapter());
            Log.RegisterSourceIfNecessary(LoggerSource, true);
            Log.RegisterSourceIfNecessary(LoggerVerboseSource, false);

            EnsurePrerequisiteServicesRun();

            Log.LogInformation(LoggerSource, $"Starting Sharp HAL service");
            base.OnStart(args);

            // Makes up to NumberOfThreads start attempts, one second apart. After the first
            // failure retryCount is 4, so a warning is logged and the loop sleeps. After the fifth
            // failure it is 0, so an error is logged and the service stops itself. On success
            // retryCount is forced to 0 to leave the loop.
            int retryCount = NumberOfThreads;
            while (retryCount > 0)
            {
                retryCount--;
                try
                {
                    // Each attempt builds a new device object and a new thread array, so a retry
                    // doesn't reuse anything from a failed attempt.
                    StartServerThread();
                    retryCount = 0;
                }
                catch (Exception e)
                {
                    if (retryCount > 0)
                    {
                        Log.LogWarning(LoggerSource, $"Startup: {e.Message}. {retryCount} retries remaining.", e);
                    }
                    else
                    {
                        Log.LogError(LoggerSource, $"Startup: {e.Message}. {retryCount} retries remaining.", e);
                        // Asks the service controller to stop the service, which leads to OnStop.
                        Stop();
                        break;
                    }
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Blocks OnStart for a fixed 1.5 seconds after asking for the logger service to start,
        /// giving it time to come up before this service logs.
        /// </summary>
        private static void EnsurePrerequisiteServicesRun()
        {
            // At boot time lantedor logger service might take some time to start
            ShutdownHelper.StartService("LantedorLogger");
            System.Threading.Thread.Sleep(1500);
        }

        /// <summary>
        /// Pipe threads block in WaitForConnection, so clearing the flag alone doesn't wake them.
        /// One client connection is made per thread, and each woken thread sees the flag false and
        /// disposes its pipe without reading the "DUMMY" line. A thread already serving a real
        /// client stays in its read loop until that client sends a line or disconnects.
        /// </summary>
        private void StopServerThreads()
        {
            m_serverThreadRun = false;
            for (int numberPipeServerInstances = 0; numberPipeServerInstances < NumberOfThreads; numberPipeServerInstances++)
            {
                using (var pipeClient = new NamedPipeClientStream("SharpService"))
                {
                    try
                    {
                        // Attempt to connect to kill the server
                        pipeClient.Connect(250);
                        using (var writer = new StreamWriter(pipeClient))
                        {
                            writer.AutoFlush = true;
                            writer.WriteLine("DUMMY");
                        }
                    }
                    catch (System.TimeoutException e)
                    {
                        LogEventLog.WriteEntry("Stop servers: timed out: " + e.Message, EventLogEntryType.Information);
                    }
                    catch (IOException e)
                    {
                        // Told apart by exception message text: the semaphore-timeout message is
                        // logged as a warning that a client was still connected, and any other
                        // IOException is logged as information.
                        if (!e.Message.Contains("The semaphore timeout period has expired."))
                        {
                            LogEventLog.WriteEntry("Stop servers: IO exception occured: " + e.Message, EventLogEntryType.Information);
                        }
                        else
                        {
                            LogEventLog.WriteEntry("Stop servers: client was still connected", EventLogEntryType.Warning);
                        }
                    }
                }
            }
            // Each thread gets 500 ms to end and is aborted after that, so the join phase takes at
            // most about 2.5 seconds on top of up to 1.25 seconds of connect timeouts.
            if (m_serverThread != null)
            {
                // Wait for the all the threads to die
                for (int numberPipeServerInstances = 0; numberPipeServerInstances < NumberOfThreads; numberPipeServerInstances++)
                {
                    if (m_serverThread[numberPipeServerInstances] != null
                        && !m_serverThread[numberPipeServerInstances].Join(500))
                    {
                        m_serverThread[numberPipeServerInstances].Abort();
                    }
                }
            }
        }

        /// <summary>
        /// The flag is set and the device object is created before any thread starts, so a thread's
        /// first loop check passes and its first command finds a device. The threads are background
        /// threads, so they don't keep the process alive.
        /// </summary>
        private void StartServerThread()
        {
            m_serverThreadRun = true;
            s_sharpEvo = new SharpEvo();
            m_serverThread = new Thread[NumberOfThreads];
            for (int numberPipeServerInstances = 0; numberPipeServerInstances < NumberOfThreads; numberPipeServerInstances++)
            {
                m_serverThread[numberPipeServerInstances] = new Thread(ServerThread)
                {
                    IsBackground = true
                };
                // The index is passed boxed and only serves as the thread number in log messages.
                m_serverThread[numberPipeServerInstances].Start(numberPipeServerInstances);
            }
        }

        private void StopUsingSharpEvo()
        {
            // The null-conditional covers a stop that comes before any start attempt created the
            // device object.
            s_sharpEvo?.Dispose();
        }

        protected override void OnStop()
        {
            Log.LogInformation(LoggerSource, $"Stopping Sharp HAL service");
            // Threads are joined or aborted before the device object is disposed, so no command
            // runs against a disposed device through a thread that already ended.
            StopServerThreads();
            StopUsingSharpEvo();

            base.OnStop();
            Log.LogInformation(LoggerSource, $"Sharp HAL service stopped");
        }

        /// <summary>
        /// Each loop iteration creates a new pipe instance, serves one client until it disconnects,
        /// then disposes the instance and starts over, until the run flag is cleared.
        /// </summary>
        private void ServerThread(object obj)
        {
            // Nullable conversion of the boxed index; it is only printed in warnings.
            int? id = obj as int?;
            // Basically we handle pending connections.
            while (m_serverThreadRun)
            {
                try
                {
                    using (var pipeServer = CreateNewServerPipe())
                    {
                        pipeServer.WaitForConnection();
                        // Drops the wake-up connection from StopServerThreads without reading from
                        // it.
                        if (m_serverThreadRun)
                        {
                            using (var reader = new StreamReader(pipeServer))
                            using (var writer = new StreamWriter(pipeServer))
                            {
                                // When the client closes, ReadLine returns null and
                                // ParsePipeCommand throws on it, so the error branch below runs.
                                // The loop ends once IsConnected turns false or a write to the
                                // closed pipe throws an IOException, which is caught further out.
                                while (pipeServer.IsConnected && m_serverThreadRun)
                                {
                                    var cmd = reader.ReadLine();
                                    try
                                    {
                                        string result = ParsePipeCommand(cmd);

                                        writer.WriteLine(result);
                                        writer.Flush();
                                    }
                                    catch (Exception e)
                                    {
                                        // Only the first line of the message is sent, because
                                        // extra lines would be read by the client as replies to
                                        // its later commands.
                                        writer.WriteLine("Error: " + e.Message.Split('\n')[0]);
                                        writer.Flush();
                                    }
                                }
                            }
                        }
                    }
                }
                // Catch the IOException that is raised if the pipe is broken or disconnected.
                catch (IOException e)
                {
                    // A broken pipe is the normal result of a client disconnecting, so it is
                    // matched by message text and not logged.
                    if (!e.Message.Contains("Pipe is broken"))
                    {
                        LogEventLog.WriteEntry("Server thread #" + id + ": " + e.Message, EventLogEntryType.Warning);
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure is logged, and the loop immediately creates a fresh pipe
                    // instance with no delay.
                    LogEventLog.WriteEntry("Server thread #" + id + ": " + ex.Message, EventLogEntryType.Warning);
                }
            }
        }

        /// <summary>
        /// On Windows the pipe uses message mode, 512-byte in and out buffers, and an ACL that lets
        /// only LocalSystem and the Administrators group connect. Both branches cap the instance
        /// count at NumberOfThreads, one per thread.
        /// </summary>
        private NamedPipeServerStream CreateNewServerPipe()
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Mono has neither message mode nor pipe ACLs; a byte-mode pipe carries the same lines.
                return new NamedPipeServerStream("SharpService", PipeDirection.InOut, NumberOfThreads, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            }
            // Only the services (LocalSystem) and administrators' tools may send commands.
            var security = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var pipeSecurity = new PipeSecurity();

            // CreateNewInstance lets a holder of this rule open further instances of the same pipe
            // name, which each additional thread does.
            var rule = new PipeAccessRule(security, PipeAccessRights.ReadData
                    | PipeAccessRights.WriteData
                    | PipeAccessRights.ReadAttributes
                    | PipeAccessRights.WriteAttributes
                    | PipeAccessRights.ReadExtendedAttributes
                    | PipeAccessRights.WriteExtendedAttributes
                    | PipeAccessRights.CreateNewInstance
                    | PipeAccessRights.ReadPermissions, AccessControlType.Allow);
            pipeSecurity.AddAccessRule(rule);
            // Administrators get exactly the same rights as LocalSystem by reusing the first
            // rule's rights.
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), rule.PipeAccessRights, AccessControlType.Allow));
            return new NamedPipeServerStream("SharpService", PipeDirection.InOut, NumberOfThreads, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 512, 512, pipeSecurity);
        }

        /// <summary>
        /// Every callback receives the argument strings parsed from the parentheses and returns the
        /// reply text without a line ending.
        /// </summary>
        private delegate string MethodDelegate(string[] args);

        #region Callbacks
        /// <summary>
        /// Replies with the file version read from the executing assembly's file on disk, and
        /// ignores any arguments.
        /// </summary>
        private static string GetVersion(string[] args)
        {
            string location = Assembly.GetExecutingAssembly().Location;
            string versionNumber = FileVersionInfo.GetVersionInfo(location).FileVersion;
            return versionNumber;
        }

        /// <summary>
        /// Extra arguments are ignored. The reply echoes the parsed value, such as "True", rather
        /// than a value read back from the device.
        /// </summary>
        private static string SetEnableWatchdog(string[] args)
        {
            if (args.Length == 0)
            {
                return string.Empty;
            }
            bool enableReset = CommandManager.ConvertReply<bool>(args[0]);
            s_sharpEvo.SetEnableWatchdog(enableReset);
            return enableReset.ToString();
        }

        private static string GetEnableWatchdog(string[] args)
        {
            return s_sharpEvo.GetEnableWatchdog().ToString();
        }

        /// <summary>
        /// Accepts either (state) or (module, state) and applies the state only when no module is
        /// given or the module is 0. For example, "SetStatusLedCovertMode(0,true)" sets the mode
        /// and replies "True", while "(1,true)" or three arguments reply empty and change nothing.
        /// </summary>
        private static string SetStatusLedCovertMode(string[] args)
        {
            if (args.Length == 0)
            {
                return string.Empty;
            }

            int mod = -1;
            bool statut = false;
            if (args.Length == 1)
            {
                statut = CommandManager.ConvertReply<bool>(args[0]);
            }
            if (args.Length == 2)
            {
                mod = CommandManager.ConvertReply<int>(args[0]);
                statut = CommandManager.ConvertReply<bool>(args[1]);
            }

            if (args.Length == 1 || mod == 0)
            {
                s_sharpEvo.StatusLedCovertMode = statut;
                return statut.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Mirrors the setter: no argument or a single module argument of 0 returns the mode, and
        /// any other module value or count replies empty.
        /// </summary>
        private static string GetStatusLedCovertMode(string[] args)
        {
            int mod = -1;
            if (args.Length == 1)
            {
                mod = CommandManager.ConvertReply<int>(args[0]);
            }

            if (args.Length == 0 || mod == 0)
            {
                return s_sharpEvo.StatusLedCovertMode.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Only exactly one argument is applied; two or more reply empty without changing the
        /// device.
        /// </summary>
        private static string SetStatusLedFocusMode(string[] args)
        {
            if (args.Length == 0)
            {
                return string.Empty;
            }

            if (args.Length == 1)
            {
                bool statut = CommandManager.ConvertReply<bool>(args[0]);
                s_sharpEvo.StatusLedFocusMode = statut;
                return statut.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Any argument makes the reply empty rather than being ignored.
        /// </summary>
        private static string GetStatusLedFocusMode(string[] args)
        {
            if (args.Length == 0)
            {
                return s_sharpEvo.StatusLedFocusMode.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Same shape as SetStatusLedFocusMode, but it goes through a setter method on the device
        /// object instead of a property.
        /// </summary>
        private static string SetStatusLedUpdateMode(string[] args)
        {
            if (args.Length == 0)
            {
                return string.Empty;
            }

            if (args.Length == 1)
            {
                bool enable = CommandManager.ConvertReply<bool>(args[0]);
                s_sharpEvo.SetStatusLedUpdateMode(enable);
                return enable.ToString();
            }

            return string.Empty;
        }

        private static string GetStatusLedUpdateMode(string[] args)
        {
            if (args.Length == 0)
            {
                return s_sharpEvo.GetStatusLedUpdateMode().ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Reached through the command name "SetEnableHealthMonitor" and accepts only exactly one
        /// boolean argument.
        /// </summary>
        private static string SetHealthMonitorMode(string[] args)
        {
            if (args.Length == 0)
            {
                return string.Empty;
            }

            if (args.Length == 1)
            {
                bool enable = CommandManager.ConvertReply<bool>(args[0]);
                s_sharpEvo.SetHealthMonitorMode(enable);
                return enable.ToString();
            }

            return string.Empty;
        }

        private static string GetHealthMonitorMode(string[] args)
        {
            if (args.Length == 0)
            {
                return s_sharpEvo.GetHealthMonitorMode().ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Ignores arguments and replies with the device's running flag as "True" or "False".
        /// </summary>
        private static string GetStatusPlatereader(string[] args)
        {
            return (s_sharpEvo.GetPlateReaderRunning().ToString());
        }

        /// <summary>
        /// Only the first argument is used, and the parsed value is echoed back.
        /// </summary>
        private static string SetStatusPlatereader(string[] args)
        {
            if (args.Length == 0)
            {
                return string.Empty;
            }
            bool enable = CommandManager.ConvertReply<bool>(args[0]);
            s_sharpEvo.SetPlateReaderRunning(enable);
            return enable.ToString();
        }

        /// <summary>
        /// Passes the device's string through unchanged.
        /// </summary>
        private static string GetIllumId(string[] args)
        {
            return s_sharpEvo.GetIllumId();
        }

        /// <summary>
        /// Reached through the command name "Reboot". With no arguments it uses option "Default"
        /// and delay 300. "Reboot(X)" changes only the option, and "Reboot(X,60)" changes both.
        /// Three or more arguments fall back to both defaults. The reply is always "True" when no
        /// exception is thrown; a conversion or request failure reaches the client as an "Error:"
        /// line.
        /// </summary>
        private static string Shutdown(string[] args)
        {
            string shutdownOption = "Default";
            uint reservedShutdownDelay = 300;
            if (args.Length == 1 || args.Length == 2)
            {
                shutdownOption = CommandManager.ConvertReply<string>(args[0]);
            }
            if (args.Length == 2)
            {
                reservedShutdownDelay = CommandManager.ConvertReply<uint>(args[1]);
            }

            ShutdownHelper.RequestShutdown(shutdownOption, reservedShutdownDelay);

            return true.ToString();
        }

        /// <summary>
        /// Parses the same way as Shutdown: an optional option string, then an optional delay that
        /// defaults to 300.
        /// </summary>
        private static string HoldShutdown(string[] args)
        {
            string shutdownOption = "Default";
            uint reservedShutdownDelay = 300;
            if (args.Length == 1 || args.Length == 2)
            {
                shutdownOption = CommandManager.ConvertReply<string>(args[0]);
            }
            if (args.Length == 2)
            {
                reservedShutdownDelay = CommandManager.ConvertReply<uint>(args[1]);
            }

            ShutdownHelper.RequestHoldShutdown(shutdownOption, reservedShutdownDelay);

            return true.ToString();
        }

        /// <summary>
        /// Takes at most the option string. Any count other than one keeps "Default".
        /// </summary>
        private static string CancelHoldShutdown(string[] args)
        {
            string shutdownOption = "Default";
            if (args.Length == 1)
            {
                shutdownOption = CommandManager.ConvertReply<string>(args[0]);
            }

            ShutdownHelper.CancelHoldShutdown(shutdownOption);

            return true.ToString();
        }

        /// <summary>
        /// Puts a separator after every state, including the last, so {true,false} becomes
        /// "True|False|". This differs from BoolArrayToString, which adds none at the end. A null
        /// array replies empty.
        /// </summary>
        private static string GetAuxInputStates(string[] args)
        {
            string result = string.Empty;
            bool[] auxInputState = s_sharpEvo.GetAuxInputStates();

            if (auxInputState == null)
            {
                return string.Empty;
            }

            int inputCount = auxInputState.Length;
            for (int i = 1; i <= inputCount; i++)
            {
                result += auxInputState[i - 1] + Server.Separator;
            }
            return result;
        }

        /// <summary>
        /// The initial empty string is always overwritten, so the reply is the ToString of whatever
        /// the device returns.
        /// </summary>
        private static string GetButtonStatus(string[] args)
        {
            string button = string.Empty;
            button = s_sharpEvo.GetButtonStatus().ToString();
            return button;
        }

        /// <summary>
        /// Unlike the other callbacks, a device exception is caught here, logged, and answered with
        /// an empty string instead of an "Error:" line.
        /// </summary>
        private static string GetLedStatus(string[] args)
        {
            string button = string.Empty;
            try
            {
                button = s_sharpEvo.GetLedDisplayStatus().ToString();
            }
            catch (Exception e)
            {
                Log.LogWarning(LoggerSource, "Error in GetLedStatus()", e);
            }
            return button;
        }

        /// <summary>
        /// Replies empty for any arguments without touching the device.
        /// </summary>
        private static string GetCameraSerialNumber(string[] args)
        {
            return string.Empty;
        }

        /// <summary>
        /// Replies empty for any arguments without touching the device.
        /// </summary>
        private static string SetCameraSerialNumber(string[] args)
        {
            return string.Empty;
        }

        private static string StartCameraLocate(string[] args)
        {
            if (args.Length == 0)
            {
                return string.Empty;
            }

            // Parsed before the count check, so a bad first argument produces an "Error:" reply
            // even when there are two arguments. Convert.ToUInt16 throws OverflowException for
            // values outside 0 to 65535.
            ushort locateTime = Convert.ToUInt16(CommandManager.ConvertReply<int>(args[0]));

            if (args.Length == 1)
            {
                return s_sharpEvo.StartLocate(locateTime).ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Needs exactly two arguments, the relay index and the state, for example
        /// "SetRelay(1,true)" replies "True". One or three arguments reply empty.
        /// </summary>
        private static string SetRelay(string[] args)
        {
            if (args.Length == 0)
            {
                return string.Empty;
            }
            else if (args.Length == 2)
            {
                var relayIndex = CommandManager.ConvertReply<uint>(args[0]);
                bool relayState = CommandManager.ConvertReply<bool>(args[1]);
                s_sharpEvo.SetRelay(relayIndex, relayState);
                return relayState.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// With no arguments it returns every relay state from the device. With one argument only
        /// ids 0 and 1 are read, and any other id replies empty. For example, "GetRelay(1)" gives
        /// "False", and "GetRelays()" over {true,false} gives "True|False".
        /// </summary>
        private static string GetRelays(string[] args)
        {
            bool[] relayStates = null;
            switch (args.Length)
            {
                case 0:
                    relayStates = s_sharpEvo.GetRelays();
                    break;

                case 1:
                    relayStates = new bool[1];
                    uint relayId = CommandManager.ConvertReply<uint>(args[0]);
                    if (relayId < 2)
                    {
                        relayStates[0] = s_sharpEvo.GetRelay(relayId);
                    }
                    else
                    {
                        return string.Empty;
                    }
                    break;

                default:
                    return string.Empty;
            }

            var listOfStates = BoolArrayToString(relayStates, Server.Separator);

            return listOfStates;
        }

        /// <summary>
        /// The module defaults to 1, and only 0 or 1 produce a reply. An optional second boolean is
        /// passed to the device as its filter flag.
        /// </summary>
        private static string GetFirmwareVersions(string[] args)
        {
            int mod = 1;
            bool filterOnlyModule = false;

            if (args.Length == 1)
            {
                mod = CommandManager.ConvertReply<int>(args[0]);
            }
            else if (args.Length == 2)
            {
                mod = CommandManager.ConvertReply<int>(args[0]);
                filterOnlyModule = CommandManager.ConvertReply<bool>(args[1]);
            }

            if (mod == 1 || mod == 0)
            {
                // Return Key/Value pairs of unit version X={firm|hard|serial}. Separated by pipes.
                var list = s_sharpEvo.GetVersionsList(filterOnlyModule);
                var stringList = NodeClass.PrintList(list, Server.Separator, Server.NewLine);
                return stringList;
            }
            return string.Empty;
        }

        /// <summary>
        /// The module defaults to 1 and only 0 or 1 produce a reply; entries are joined like the
        /// firmware list.
        /// </summary>
        private static string GetMonitorData(string[] args)
        {
            int mod = 1;
            if (args.Length == 1)
            {
                mod = CommandManager.ConvertReply<int>(args[0]);
            }

            if (mod == 1 || mod == 0)
            {
                var list = s_sharpEvo.GetMonitorList();
                var stringList = NodeClass.PrintList(list, Server.Separator, Server.NewLine);
                return stringList;
            }
            return string.Empty;
        }

        /// <summary>
        /// The argument count must equal the property count reported by EvoInterfaceInfo. Any other
        /// non-zero count gets an explicit error text, which starts with "Error:" like the other
        /// failure replies.
        /// </summary>
        private static string SetEvoInterfaceInfo(string[] args)
        {
            if (args.Length == 0)
            {
                return string.Empty;
            }

            if (args.Length == EvoInterfaceInfo.GetEvoInterfaceInfoClassPropsCount())
            {
                var newEvoIfcInfo = EvoInterfaceInfo.DeserializeInfo(args);
                EvoInterfaceInfo.SetEvoInterfaceInfo(newEvoIfcInfo);
                return true.ToString();
            }
            return "Error: not supported arguments count: " + args.Length;
        }

        private static string SetFrameRate(string[] args)
        {
            if (args.Length == 0)
            {
                return string.Empty;
            }

            if (args.Length == 1)
            {
                // Replies with the value the device returns, which may differ from the requested
                // rate. The "E" format uses six decimals in scientific notation with the current
                // culture, so 30 becomes "3.000000E+001".
                double frameRate = CommandManager.ConvertReply<double>(args[0]);
                frameRate = s_sharpEvo.SetFrameRate(frameRate);
                return frameRate.ToString("E");
            }

            return string.Empty;
        }

        /// <summary>
        /// Only the no-argument form is answered; the rate is formatted with "E" like SetFrameRate.
        /// </summary>
        private static string GetFrameRate(string[] args)
        {
            double currentFrameRate;
            switch (args.Length)
            {
                case 0:
                    currentFrameRate = s_sharpEvo.GetFrameRate();
                    break;

                default:
                    return string.Empty;
            }

            var listOfCurrentFrameRate = currentFrameRate.ToString("E");

            return listOfCurrentFrameRate;
        }

        /// <summary>
        /// Only the no-argument form is answered, and the value is formatted with "E".
        /// </summary>
        private static string GetIlluminatorPulseDurationMax(string[] args)
        {
            double currentIlluminatorPulseDurationMax;
            switch (args.Length)
            {
                case 0:
                    currentIlluminatorPulseDurationMax = s_sharpEvo.GetIlluminatorPulseDurationMax();
                    break;

                default:
                    return string.Empty;
            }

            var listOfCurrentIlluminatorPulseDurationMax = currentIlluminatorPulseDurationMax.ToString("E");

            return listOfCurrentIlluminatorPulseDurationMax;
        }

        /// <summary>
        /// Only the no-argument form is answered, and the value is formatted with "E".
        /// </summary>
        private static string GetIlluminatorConsecutivePulsesSumDurationsMax(string[] args)
        {
            double currentIlluminatorConsecutivePulsesSumDurationsMax;
            switch (args.Length)
            {
                case 0:
                    currentIlluminatorConsecutivePulsesSumDurationsMax = s_sharpEvo.GetIlluminatorConsecutivePulsesSumDurationsMax();
                    break;

                default:
                    return string.Empty;
            }

            var listOfCurrentIlluminatorConsecutivePulsesSumDurationsMax = currentIlluminatorConsecutivePulsesSumDurationsMax.ToString("E");

            return listOfCurrentIlluminatorConsecutivePulsesSumDurationsMax;
        }

        /// <summary>
        /// Only the first argument is used, and the parsed value is echoed back.
        /// </summary>
        private static string SetBiosWriteEnable(string[] args)
        {
            if (args.Length == 0)
            {
                return string.Empty;
            }

            bool enable = CommandManager.ConvertReply<bool>(args[0]);
            s_sharpEvo.SetBiosWriteEnable(enable);
            return enable.ToString();
        }

        /// <summary>
        /// Ignores arguments and replies with the device flag.
        /// </summary>
        private static string GetBiosWriteEnable(string[] args)
        {
            return (s_sharpEvo.GetBiosWriteEnable().ToString());
        }

        #endregion

        /// <summary>
        /// Splits on both parentheses: "SetRelay(1,true)" gives ["SetRelay","1,true",""] and
        /// arguments ["1","true"]. "GetVersion" gives ["GetVersion"] and "GetVersion()" gives
        /// ["GetVersion","",""], and both lead to no arguments. Spaces are not trimmed, so
        /// "SetRelay(1, true)" passes " true". An unknown name replies "Error: invalid command",
        /// and a null line throws.
        /// </summary>
        private static string ParsePipeCommand(string cmd)
        {
            var parts = cmd.Split('(', ')');
            string result;
            if (s_Commands.ContainsKey(parts[0]))
            {
                string[] arguments;

                // parse the arguments first
                if (parts.Length > 1)
                {
                    if (parts[1].Equals(""))
                    {
                        arguments = new string[0];
                    }
                    else
                    {
                        arguments = parts[1].Split(',');
                    }
                }
                else
                {
                    arguments = new string[0];
                }

                // Holding one lock across the whole callback means a command from one thread waits
                // until a command from another thread has finished.
                lock (s_Commands)
                {
                    result = s_Commands[parts[0]](arguments);
                }
            }
            else
            {
                result = "Error: invalid command";
            }
            return result;
        }

        /// <summary>
        /// Puts the separator only between values, so an empty array gives "" and a single value
        /// carries no separator.
        /// </summary>
        private static string BoolArrayToString(bool[] boolArray, string separator)
        {
            StringBuilder boolArrayStr = new StringBuilder();
            foreach (bool v in boolArray)
            {
                if (boolArrayStr.Length > 0)
                {
                    boolArrayStr.Append(separator);
                }

                boolArrayStr.Append(v.ToString());
            }
            return boolArrayStr.ToString();
        }

        /// <summary>
        /// Disposes the designer component container when one exists, then lets ServiceBase release
        /// its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the event source used by LogEventLog writes in the Application log, and the service
        /// name the service controller knows this service by.
        /// </summary>
        private void InitializeComponent()
        {
            this.LogEventLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.LogEventLog)).BeginInit();
            // 
            // LogEventLog
            // 
            this.LogEventLog.Log = "Application";
            this.LogEventLog.Source = "SharpHal";
            // 
            // Server
            // 
            this.ServiceName = "SharpHal";
            ((System.ComponentModel.ISupportInitialize)(this.LogEventLog)).EndInit();
        }
    }

    /// <summary>
    /// Typed settings class exposing one int setting through a shared instance.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
    internal sealed class ServerSettings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// ApplicationSettingsBase.Synchronized wraps the instance so it can be read from several
        /// threads.
        /// </summary>
        private static global::Lantedor.Sharp.Hal.ServerSettings defaultInstance = ((global::Lantedor.Sharp.Hal.ServerSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new global::Lantedor.Sharp.Hal.ServerSettings())));

        public static global::Lantedor.Sharp.Hal.ServerSettings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// User-scoped; when no stored value exists, the string "10000" is converted to the int
        /// default.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10000")]
        public int WatchdogTimerRefreshFreq
        {
            get
            {
                return ((int)(this["WatchdogTimerRefreshFreq"]));
            }
            set
            {
                this["WatchdogTimerRefreshFreq"] = value;
            }
        }
    }
}
