/*
 * Runs recovery actions for the device's failure checks and keeps a small restart record in the
 * PMU's storage so that the record survives reboots. The constructor loads that record into static
 * state, and RunAction sends each FailAction to one private handler. TimerEntryPoint is called
 * with elapsed seconds and counts down the reboot-hold and plate-reader-hold timers. All instances
 * share the static fields and flags, and the flags keep a second shutdown, or a second
 * plate-reader action, from starting while one is already running. SetSystemOk closes a recovery
 * cycle by clearing the retry counter and any hold.
 */
using CmuInterfaceControl;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace Lantedor.Sharp.Hal
{
    public class ActionsHelper
    {

        #region Constants


        internal const string LoggerSource = "Sharp HAL";
        internal const string LoggerVerboseSource = LoggerSource + " (Verbose)";

        /// <summary>
        /// SavePmuHalStorage writes this as strucVersion, and ReadPmuHalStorage accepts stored data
        /// only when the two match.
        /// </summary>
        private const byte PmuHalStorageVersion = 1;         //Structure version of the PMU Hal Storage

        /// <summary>
        /// A stored record without this value is treated as version 0 and is ignored when read.
        /// </summary>
        private const ushort PmuHalStorageMagicNumber = 0xBEEF;

        /// <summary>
        /// RetryRestart allows this many restarts in a row, and the next request starts a hold
        /// instead.
        /// </summary>
        private const int MaxShutdownCount = 3;

        /// <summary>
        /// Length of the reboot hold in seconds: TimerEntryPoint subtracts elapsed seconds from it,
        /// and the logs divide it by 60 to show minutes, so 3600 is shown as 60 minutes.
        /// </summary>
        private const int MaxShutdownHold = 3600;

        /// <summary>
        /// Length in seconds of a thermal power-off, and also of a temporary plate-reader stop; the
        /// log shows 600 as 10 minutes.
        /// </summary>
        private const int ThermalShutTime = 600;


        #endregion

        /// <summary>
        /// In-memory copy of the PMU restart record, turned into and from PmuHalStorage by
        /// SavePmuHalStorage and ReadPmuHalStorage.
        /// </summary>
        public class HalStorage
        {
            public byte ShutdownCounter;
            public ushort ShutdownHold;
            public FailAction LastRestartAction;
            public HalStorage()
            {
                ShutdownCounter = 0;
                ShutdownHold = 0;
                LastRestartAction = FailAction.NoAction;
            }
        }

        /// <summary>
        /// Set while a shutdown or a reboot hold is pending, which makes Shutdown10Min and
        /// RetryRestart return false; TimerEntryPoint clears it when the hold runs out, and
        /// SetSystemOk clears it when a hold is active.
        /// </summary>
        public static bool ShutdownInProgress { get; private set; }

        /// <summary>
        /// Prevents two plate-reader or network actions from overlapping; each handler returns
        /// false at once while it is set.
        /// </summary>
        public static bool PlatereaderControlInProgress { get; private set; }

        /// <summary>
        /// Shared by all instances and replaced by each constructor call; the static handlers and
        /// TimerEntryPoint use it.
        /// </summary>
        private static HalStorage s_halStorage;

        private readonly PoeManager m_PoeManager;

        /// <summary>
        /// Seconds left before TimerEntryPoint restarts the plate-reader services after
        /// ShutdownPlatereader10Min; 0 means no hold.
        /// </summary>
        private static int s_platereaderHold;

        /// <summary>
        /// Makes SetSystemOk run once; actions that stop the plate-reader services clear it, so the
        /// next SetSystemOk runs in full again.
        /// </summary>
        private static bool s_systemOkDone;

        private static bool s_shutdownEnabled;
        
        public ActionsHelper(bool shutdownEnabled, PoeManager poeManager)
        {
            s_systemOkDone = false;
            m_PoeManager = poeManager;
            s_shutdownEnabled = shutdownEnabled;

            if (!shutdownEnabled)
            {
                Log.LogInformation(LoggerSource, $"Action: RetryRestart is disabled because of production tool.");
            }
            else
            {
                Log.LogInformation(LoggerSource, $"Action: RetryRestart is enabled.");
            }
            // If the read fails, a fresh default record is written, so the PMU then holds the
            // magic number and the current version.
            if (!ReadPmuHalStorage(out s_halStorage))
            {
                s_halStorage.LastRestartAction = FailAction.NoAction;
                s_halStorage.ShutdownCounter = 0;
                s_halStorage.ShutdownHold = 0;
                SavePmuHalStorage(s_halStorage);
            }
            // A hold stored before a reboot is taken up again: it is capped at MaxShutdownHold,
            // and ShutdownInProgress is set so no new shutdown starts until the hold ends.
            if (s_halStorage.ShutdownHold > 0)
            {
                if(s_halStorage.ShutdownHold>MaxShutdownHold)
                {
                    s_halStorage.ShutdownHold = MaxShutdownHold;
                }
                ShutdownInProgress = true;
                ShutdownHelper.RequestHoldShutdown(Assembly.GetExecutingAssembly().GetName().Name, s_halStorage.ShutdownHold);
            }
        }

        ~ActionsHelper()
        {
            SavePmuHalStorage(s_halStorage);
        }

        #region Public methods

        //
        // Description: Execute an action on failure detected
        // Parameters:  action: What to do
        // Returns:     true: OK
        //              false: for MoveToNext, Exit : an error occurred, caller should try next or Exit anyway
        //
        public bool RunAction(FailAction action)
        {

            bool result = false;

            // NoAction and SetSystemOk are not logged here.
            if ((action!= FailAction.NoAction) && (action!= FailAction.SetSystemOk))
                Log.LogInformation(LoggerSource, "Action: " + action + " is going to be called.");

            switch (action)
            {
                // Runs even while a reboot hold is active, because Shutdown10Min cancels the hold
                // first.
                case FailAction.Shutdown10Min:

                    result = Shutdown10Min(s_halStorage);
                    break;

                case FailAction.RetryRestart:
                    // RetryRestart and RestartPlatereader are skipped and report false when the
                    // constructor got shutdownEnabled false.
                    if (s_shutdownEnabled)
                    {
                        result = RetryRestart(s_halStorage);
                    }
                    else
                    {
                        Log.LogInformation(LoggerSource, "Action: " + action + " not executed because it was blocked by production tool.");
                        result = false;
                    }
                    break;

                case FailAction.ShutdownPlatereader10Min:
                    result = ShutdownPlatereader10Min();
                    break;

                case FailAction.RecoverNetwork:
                    result = RecoverNetwork();
                    break;

                case FailAction.RecoverPlatereader:
                    result = SetPlatereader(true);
                    break;

                case FailAction.ShutdownPlatereader:
                    result = SetPlatereader(false);
                    break;

                case FailAction.RestartPlatereader:
                    if (s_shutdownEnabled)
                    {
                        result = RestartPlatereader();
                    }
                    else
                    {
                        Log.LogInformation(LoggerSource, "Action: " + action + " not executed because it was blocked by production tool.");
                        result = false;
                    }
                    break;

                case FailAction.RecoverCmu:
                    result = RecoverCmu();
                    break;

                case FailAction.RecoverPmu:
                    result = RecoverPmu();
                    break;

                case FailAction.ResyncCmos:
                    result = ResyncCmos();
                    break;

                case FailAction.RecoverIlluminator:
                    result = RecoverIlluminator();
                    break;

                case FailAction.FactoryDefault:
                    result = FactoryDefault();
                    break;

                case FailAction.EnableIlluminator:
                    result = EnableIllum();
                    break;

                case FailAction.RemoveCheck:
                    result = true; // No action -  just use the failure to delete the check 
                    break;

                case FailAction.SetSystemOk:
                    result = SetSystemOk();
                    break;

                case FailAction.ReinstallPerfCounters:
                    result = ReinstallPerfCounters();
                    break;

                case FailAction.DeglazingMode:
                    result = SetDeglazingMode(true);
                    break;

                case FailAction.NoAction:
                    return true; // No action - normal exit situation

                // Any FailAction without a case is logged and reports false, because result keeps
                // its initial value.
                default:
                    Log.LogWarning(LoggerSource, "Action: " + action + " not implemented or wrong parameters/return in class RunAction. ", null);
                    break;
            }
            return result;
        }
        /// <summary>
        /// Counts down both holds by elapsedSeconds. Example for the reboot hold: with 3600 left
        /// and 30 elapsed, holdtime is 3570; 3570/60 = 59 is less than 3600/60 = 60, so the record
        /// is saved. The next tick gives 3540, and 59 is not less than 59, so nothing is saved.
        /// When the hold reaches 0, the record is cleared and saved, and the platform hold is
        /// cancelled.
        /// </summary>
        public void TimerEntryPoint(int elapsedSeconds)
        {
            // Hold remaining reboot time.
            if (s_halStorage.ShutdownHold > 0)
            {
                int holdtime = s_halStorage.ShutdownHold;
                holdtime -= elapsedSeconds;
                if(holdtime<=0)
                {
                    holdtime = 0;
                    ShutdownInProgress = false;
                    s_halStorage.ShutdownHold = 0;
                    s_halStorage.ShutdownCounter = 0;
                    s_halStorage.LastRestartAction = FailAction.Shutdown10Min;
                    SavePmuHalStorage(s_halStorage);
                    ShutdownHelper.CancelHoldShutdown(Assembly.GetExecutingAssembly().GetName().Name);
                }
                else if (holdtime / 60 < s_halStorage.ShutdownHold / 60)// do not hammer the PMU NVM; write it once per minute
                {
                    s_halStorage.ShutdownHold = (ushort)holdtime;
                    SavePmuHalStorage(s_halStorage);
                }
                // Updates the in-memory countdown on every tick, whether or not a save happened
                // above.
                s_halStorage.ShutdownHold = (ushort)holdtime;
            }
            if (s_platereaderHold>0)
            {
                s_platereaderHold -= elapsedSeconds;
                if(s_platereaderHold<=0)
                {
                    s_platereaderHold = 0;
                    // The services stopped by ShutdownPlatereader10Min are started again here, and
                    // plate-reader actions are allowed once more.
                    ShutdownHelper.ChangePlateReaderServices(true);
                    PlatereaderControlInProgress = false;
                }
            }
        }


        #endregion

        #region PMU-related actions
        /// <summary>
        /// Returns true only when the stored record has the magic number and the current version.
        /// On a bad magic number, version 0, an unsupported version or an exception, it returns
        /// false, and halStorage keeps its defaults of zero counters and NoAction.
        /// </summary>
        private static bool ReadPmuHalStorage(out HalStorage halStorage)    //Read the current status
        {
            bool result = false;        //Return result: true if OK
            halStorage = new HalStorage();
            try
            {
                var pmuController = new PmuHalStorageController();
                PmuHalStorage pmuHalStorage = pmuController.GetHalStorage();
                // Clearing the version makes the switch below take the not-initialized path.
                if(pmuHalStorage.MagicNumber != PmuHalStorageMagicNumber) //no magic number stored
                {
                    pmuHalStorage.strucVersion = 0; //ignore stored data
                }
                switch (pmuHalStorage.strucVersion)
                {
                    case 0: //Structure version is 0; Pmu is not mounted or current structure not written yet
                        Log.LogInformation(LoggerSource, "[ReadPmuHalStorage] Pmu read not initialized. ");
                        break;
                    case PmuHalStorageVersion:        //Current version. Interpreting the data accordingly.
                        if (PmuHalStorageVersion != pmuHalStorage.strucVersion) // Will need to write the new structure to the Pmu in case of software update
                        {
                            Log.LogWarning(LoggerSource, "[ReadPmuHalStorage] Pmu read Structure version (" + pmuHalStorage.strucVersion + ") mismatch.", null);
                        }
                        // Read all PMU HAL storage with the last defined structure
                        halStorage.ShutdownCounter = pmuHalStorage.RebootNumber;
                        halStorage.ShutdownHold = pmuHalStorage.HoldRebootTime;

                        // An action byte that no FailAction member matches is loaded as NoAction.
                        if (Enum.IsDefined(typeof(FailAction), (int)pmuHalStorage.LastRebootAction))
                            halStorage.LastRestartAction = (FailAction)pmuHalStorage.LastRebootAction;
                        else
                            halStorage.LastRestartAction = FailAction.NoAction;

                        Log.LogInformation(LoggerSource, "[ReadPmuHalStorage] Last reboot action was: " + halStorage.LastRestartAction);
                        result = true;
                        break;
                    default:     //Version is different, but not 0.
                        Log.LogWarning(LoggerSource, "[ReadPmuHalStorage] Pmu read Structure version (" + pmuHalStorage.strucVersion + ") is not supported.", null);
                        break;
                }
            }
            catch (Exception e)
            {
                Log.LogWarning(LoggerSource, "[ReadPmuHalStorage] Problem reading Pmu:"+e,e);
            }

            return result;
        }


        /// <summary>
        /// Writes every field together with the magic number and the current version, so that
        /// ReadPmuHalStorage will accept it later. Any exception, including an action value that
        /// does not fit in a byte, is logged and gives false.
        /// </summary>
        private static bool SavePmuHalStorage(HalStorage halStorage)
        {
            bool result = false;
            PmuHalStorage pmuHalStorage = new PmuHalStorage();
            try
            {
                pmuHalStorage.MagicNumber = PmuHalStorageMagicNumber;
                pmuHalStorage.strucVersion = PmuHalStorageVersion;
                pmuHalStorage.RebootNumber = halStorage.ShutdownCounter;
                pmuHalStorage.HoldRebootTime = halStorage.ShutdownHold;
                pmuHalStorage.LastRebootAction = Convert.ToByte(Enum.Parse(typeof(FailAction), halStorage.LastRestartAction.ToString()));

                var powermanagement = new PmuHalStorageController();
                powermanagement.SetHalStorage(pmuHalStorage);
                result = true;
            }
            catch (Exception e)
            {
                Log.LogWarning(LoggerSource, "[SavePmuHalStorage] Problem writing to Pmu:"+e,e);
            }
            return result;
        }


        /// <summary>
        /// Stores the PMU restart delay; Shutdown10Min passes ThermalShutTime, and RetryRestart
        /// passes 0. It returns false if the PMU call throws.
        /// </summary>
        private static bool SetRestartDelay(UInt16 delay)
        {
            bool result = false;
            try
            {
                var RestartPeriod = new PmuRestartDelay();
                RestartPeriod.RestartDelay = delay;
                var RestartPeriodController = new PmuRestartDelayController();
                RestartPeriodController.SetRestartDelay(RestartPeriod);
                result = true;
            }
            catch (Exception e)
            {
                Log.LogWarning(LoggerSource, "[SetRestartDelay] Problem writing to Pmu:"+e,e);
            }
            return result;
        }

        #endregion
        #region Global failure actions

        /// <summary>
        /// Saves the record and sets the PMU restart delay, then always asks for a shutdown and
        /// returns true, even when PMU communication failed. It returns false only if a shutdown is
        /// already in progress and no reboot hold is active.
        /// </summary>
        private static bool Shutdown10Min(HalStorage halStorage)
        {
            // An active reboot hold is cancelled first, so this thermal shutdown can still go
            // ahead.
            if(halStorage.ShutdownHold > 0)
            {
                ShutdownInProgress = false;
                ShutdownHelper.CancelHoldShutdown(Assembly.GetExecutingAssembly().GetName().Name);
                halStorage.ShutdownHold = 0;
            }
            if (ShutdownInProgress)
                return false;

            ShutdownInProgress = true;
            // The counter is raised here as well, so a thermal shutdown counts toward the
            // RetryRestart limit until SetSystemOk resets it.
            halStorage.ShutdownCounter++;
            halStorage.LastRestartAction = FailAction.Shutdown10Min;
            bool result = SavePmuHalStorage(halStorage);
            result &= SetRestartDelay(ThermalShutTime);
            if (result)
            {
                Log.LogError(LoggerSource, "[Shutdown10Min] Is going to Shutdown the system! Will keep it in shutdown for " + (ThermalShutTime / 60) + " minutes", null);
            }
            else
            {
                Log.LogError(LoggerSource, "[Shutdown10Min] PMU communication failed. Going to Restart the system anyway!", null);
            }

            ShutdownHelper.RequestShutdown(Assembly.GetExecutingAssembly().GetName().Name, 60u);

            return true;
        }

        /// <summary>
        /// Description:
        ///     In the last reboot sequence a problem has been reported.
        ///     Restart the system to see if it was a transient effect
        /// Parameters:
        ///     Nothing
        /// Returns:
        ///     Status
        /// </summary>
        private static bool RetryRestart(HalStorage halStorage)
        {
            if (ShutdownInProgress)
                return false;

            ShutdownInProgress = true;
            // Example: the counter goes 0→1, 1→2 and 2→3, with log messages showing 2, 1 and 0
            // restarts remaining. When the counter is already 3, the code below runs instead.
            if (halStorage.ShutdownCounter < MaxShutdownCount)
            {
                halStorage.ShutdownCounter++;
                halStorage.ShutdownHold = 0;
                halStorage.LastRestartAction = FailAction.RetryRestart;
                bool result = SavePmuHalStorage(halStorage);
                result &= SetRestartDelay(0);
                if (result)
                {
                    Log.LogError(LoggerSource, "[RetryRestart] Is going to Restart the system! Remaining " + (MaxShutdownCount - halStorage.ShutdownCounter) + " restarts", null);
                }
                else
                {
                    Log.LogError(LoggerSource, "[RetryRestart] PMU communication failed. Going to Restart the system anyway!", null);
                }

                ShutdownHelper.RequestShutdown(Assembly.GetExecutingAssembly().GetName().Name, 60u);
                return true;
            }
            // When the limit is reached, the counter is reset, a one-hour hold is saved and
            // requested, and false is returned. ShutdownInProgress stays set until TimerEntryPoint
            // ends the hold or SetSystemOk cancels it.
            Log.LogWarning(LoggerSource, "[RetryRestart] MaxShutdownCount reached! Will not restart for "+ (MaxShutdownHold/60) + " minutes", null);
            halStorage.ShutdownCounter = 0;
            halStorage.ShutdownHold = MaxShutdownHold;
            SavePmuHalStorage(halStorage);
            ShutdownHelper.RequestHoldShutdown(Assembly.GetExecutingAssembly().GetName().Name, halStorage.ShutdownHold);
            return false;
        }
        #endregion

        #region Platereader actions

        /// <summary>
        /// Stops the plate-reader services and leaves PlatereaderControlInProgress set, so that
        /// TimerEntryPoint restarts them after ThermalShutTime. If stopping fails, the flag is
        /// cleared at once and no hold starts.
        /// </summary>
        private static bool ShutdownPlatereader10Min()
        {
            if (PlatereaderControlInProgress)
                return false;
            PlatereaderControlInProgress = true;
            bool result = ShutdownHelper.ChangePlateReaderServices(false);
            s_systemOkDone = false;
            if (result)
                s_platereaderHold = ThermalShutTime;
            else
                PlatereaderControlInProgress = false;
            return result;
        }

        /// <summary>
        /// Starts or stops the plate-reader services. When starting, it first turns on both
        /// illuminators, and because the results are ORed, true means at least one of the two steps
        /// succeeded. The flag is cleared before returning.
        /// </summary>
        private static bool SetPlatereader(bool running)
        {
            bool result = false;
            if (PlatereaderControlInProgress)
                return false;
            PlatereaderControlInProgress = true;
            if (running)
                result = EnableIllum();
            result |= ShutdownHelper.ChangePlateReaderServices(running);
            // Stopping the services clears s_systemOkDone so that SetSystemOk runs again later.
            if (!running)
                s_systemOkDone = false;
            PlatereaderControlInProgress = false;
            return result;
        }

        /// <summary>
        /// Stops the plate-reader services, switches the network card off for one second and back
        /// on, and then checks its status once a second for up to 20 seconds. The services are
        /// started again whatever the outcome. It returns true only if the final status is Valid
        /// and the card is not down.
        /// </summary>
        private bool RecoverNetwork() 
        {
            bool cardDown = false;
            Status stat = Status.Valid;
            if (PlatereaderControlInProgress)
                return false;
            PlatereaderControlInProgress = true;

            ShutdownHelper.ChangePlateReaderServices(false);
            Log.LogInformation(LoggerSource, "[RecoverNetwork] Will try to recover Ethernet controller");
            s_systemOkDone = false;
            EthCardHelper.ControlNetworkCard(false);
            Thread.Sleep(1000);
            EthCardHelper.ControlNetworkCard(true);
            for (int i = 0; i < 20; i++)         // 20 sec to become true
            {
                Thread.Sleep(1000);
                int totalCount;
                stat = EthCardHelper.GetEthCardStatus(out cardDown, out totalCount);
                if ((stat == Status.Valid) && !cardDown)
                    break;
            }
            if ((stat != Status.Valid) || cardDown)
            {
                Log.LogWarning(LoggerSource, "[RecoverNetwork] Ethernet controller is still down after recovery. Ethernet cable may be disconnected after POE+ injector", null);
            }
            else
            {
                Log.LogInformation(LoggerSource, "[RecoverNetwork] Ethernet controller was recovered from a cable disconenct problem");
            }
            ShutdownHelper.ChangePlateReaderServices(true);
            PlatereaderControlInProgress = false;
            return ((stat == Status.Valid) && !cardDown);
        }


        /// <summary>
        /// Stops and then starts the services; the start is tried even if the stop failed, but both
        /// must succeed for true.
        /// </summary>
        private static bool RestartPlatereader()
        {
            if (PlatereaderControlInProgress)
                return false;
            PlatereaderControlInProgress = true;
            bool result = ShutdownHelper.ChangePlateReaderServices(false);
            s_systemOkDone = false;
            result &= ShutdownHelper.ChangePlateReaderServices(true);
            PlatereaderControlInProgress = false;
            return result;
        }

        #endregion

        #region CMU/PMU actions

        private static bool RecoverCmu()
        {
            bool result = false;

            return result;
        }

        private static bool RecoverPmu()
        {
            bool result = false;
            return result;
        }

        /// <summary>
        /// Turns on only the Context illuminator; EnableIllum turns on Context and Lpr. Both return
        /// false if the controller throws.
        /// </summary>
        private static bool RecoverIlluminator()
        {
            bool result = false;
            try
            {
                var illu = new IlluminatorController();
                illu.SetState(IlluminatorType.Context, IlluminatorState.On);
                result = true;
            }
            catch (Exception e)
            {
                Log.LogWarning(LoggerSource, "[RecoverIlluminator] Problem writing to Cmu:"+e,e);
            }
            return result;
        }

        private static bool EnableIllum()
        {
            bool result = false;
            try
            {
                var illu = new IlluminatorController();
                illu.SetState(IlluminatorType.Context, IlluminatorState.On);
                illu.SetState(IlluminatorType.Lpr, IlluminatorState.On);
                result = true;
            }
            catch (Exception e)
            {
                Log.LogWarning(LoggerSource, "[EnableIlluminator] Problem writing to Cmu:"+e,e);
            }
            return result;
        }

        private static bool ResyncCmos()
        {
            //Disabled for now
            return true;
        }

        private static bool FactoryDefault()
        {
            bool result = false;
            return result;
        }
        #endregion

        /// <summary>
        /// The first call after startup, or after a plate-reader stop or restart, cancels any
        /// active reboot hold, clears the flags, resets the restart counter, records SetSystemOk
        /// and saves it. Later calls return false without doing anything.
        /// </summary>
        private static bool SetSystemOk()
        {
            if (s_systemOkDone)
                return false;   //Already DONE, skip executing
            Log.LogInformation(LoggerSource, "System is OK and Running");
            // The flags are cleared only when a hold is active. A pending shutdown without a hold,
            // or a running plate-reader action, keeps its flag.
            if (s_halStorage.ShutdownHold > 0)
            {
                ShutdownInProgress = false;          // remove wating for shutdown timeout
                PlatereaderControlInProgress = false;
                s_halStorage.ShutdownHold = 0;
                ShutdownHelper.CancelHoldShutdown(Assembly.GetExecutingAssembly().GetName().Name);
            }
            s_halStorage.ShutdownCounter = 0;
            s_halStorage.LastRestartAction = FailAction.SetSystemOk;
            SavePmuHalStorage(s_halStorage);
            s_systemOkDone = true;
            return true;
        }

        #region Specific configuration or hardware
        private static bool SetDeglazingMode(bool enable)
        {
            return true;
        }
        #endregion

        #region Post-Upgrade Actions
        /// <summary>
        /// Runs the performance-counter rebuild utility with no window and waits up to 300000 ms,
        /// which is 5 minutes. It returns false if the executable is not found, and otherwise
        /// returns true only for exit code 0 with nothing written to standard error.
        /// </summary>
        private static bool ReinstallPerfCounters()  //Reinstall performance counters in Upgrade scenario
        {
            Log.LogInformation(LoggerSource, "Launching performance counters builder for PlateReader");
            string appFile = Path.Combine(@"D:\Qualazo\PlateReader", "SharpPerfCounterRebuilder.exe");
            if (!File.Exists(appFile))
            {
                Log.LogWarning(LoggerSource, "Cannot create PlateReader Performance counters: Utility file '" + appFile + "' is missing", null);
                return false;
            }
            ProcessStartInfo startInfo = new ProcessStartInfo(appFile);
            startInfo.Arguments = string.Empty;
            startInfo.RedirectStandardError = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            Process pro=new Process { StartInfo = startInfo };
            pro.Start();
            pro.BeginOutputReadLine();
            string normalOutput = pro.StandardError.ReadToEnd();
            pro.WaitForExit(300000); // 5 minutes
            Log.LogDebug(LoggerSource, "AppPath => " + normalOutput);
            bool result = ((pro.ExitCode == 0)  &&  (string.IsNullOrEmpty(normalOutput)));
            pro.Dispose();
            return result;
        }
        #endregion
    }
}
