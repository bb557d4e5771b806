/*
 * Brings the Ethernet link up, starts a PoeLldpAgent that asks for 25.5 W, and turns the agent's
 * power reports into settled answers about power classification and PoE+ power. StartPoeClient
 * checks the link and tries to recover it before starting the agent. Starting the agent also
 * starts the stopwatch and sets the power-down baseline that every 20-second test measures from.
 * The callback handed to the agent updates shared state under m_lock. GetPoeInfo polls that state,
 * and the recovery flag is read through HasPoePlusRecovered or read and cleared through
 * ResetPoePlusRecovered.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading;
using Lantedor.Sharp.Hal;


namespace Lantedor.Sharp.Hal
{
    public class PoeManager : IDisposable
    {
        //Logger Field Section
        private const string LoggerSource = "Sharp HAL";
        private const string LoggerVerboseSource = "Sharp HAL (Verbose)";
        //20000 + enough delay for 30s (expected first test) to pass
        private const int Timeout = 20000;

        //required power
        private const double RequiredPower = 25.5;   //required power   

        //timeout values
        private const UInt16 InitialTimeoutInSeconds = 5; //Initial timeout Setting for Mercury
        /// <summary>
        /// Both timeouts are handed to the agent on every StartPoeClient call, before the agent is
        /// started.
        /// </summary>
        private const UInt16 PeriodicTimeoutInSeconds = 30; //Periodic timeout Setting for Mercury //512 is the max given the tlvLength is 9. Let's put 30s by default

        /// <summary>
        /// Leaves the stopwatch stopped and the agent null, so nothing is timed or requested until
        /// StartPoeClient runs.
        /// </summary>
        public PoeManager()
        {
            m_poeCallbackArrived = false; //Did the Poe LLDP callback arrived?
            m_timeFromStart = new Stopwatch();
            m_poePlusRecovered = false;
            m_poeLogicalClassification = false;
            m_poePlus = false;
            m_poePlusFiltered = false;
            // m_powerUpEventMilliseconds keeps its default of 0 until the first power grant is
            // seen.
            m_powerDownEventMilliseconds = 0;
        }

        #region Polymorphism Section
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // the finalizer
        ~PoeManager()
        {
            Dispose(false);
        }

        /// <summary>
        /// A call with disposing true stops the stopwatch, and the agent is stopped on either path,
        /// the finalizer included, whenever one was created.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_timeFromStart.Stop();
            }

            if (m_agent != null)
            {
                m_agent.Stop();
            }
        }
        #endregion

        #region Poe and Polling Thread and Event Handler Section
        //Event Handler
        private void PoeMessageCallback(bool dllClassificationSupported, double allocatedPowerInWatts)
        {
            // Everything below reads and writes fields shared with GetPoeInfo and the recovery
            // methods, so the whole report is handled under m_lock.
            lock (m_lock)
            {
                //Log status for certain events/changes
                if ((m_poeLogicalClassification != dllClassificationSupported) || (m_poePlus != allocatedPowerInWatts >= RequiredPower))
                {
                    // Logs and timestamps only when classification support changes or when the
                    // grant crosses 25.5 W, so repeated identical reports leave the timestamps
                    // alone.
                    if (dllClassificationSupported)
                    {
                        Log.LogDebug(LoggerSource, "[PoeManager] Poe allocated power: " + allocatedPowerInWatts.ToString("N1") + " at " + (m_timeFromStart.ElapsedMilliseconds / 1000f).ToString("N3") + " seconds");
                        if (allocatedPowerInWatts < RequiredPower)
                        {
                            Log.LogDebug(LoggerSource, "[PoeManager] Poe allocated power less than required at " + (m_timeFromStart.ElapsedMilliseconds / 1000f).ToString("N3") + " seconds");
                            // A drop below 25.5 W moves the baseline that both the 20-second
                            // filter in GetPoeInfo and the recovery test measure from.
                            m_powerDownEventMilliseconds = m_timeFromStart.ElapsedMilliseconds;
                        }
                        else
                        {
                            // Read only by the recovery test just below, in this same call.
                            m_powerUpEventMilliseconds = m_timeFromStart.ElapsedMilliseconds;
                        }
                    }
                    else
                    {
                        Log.LogDebug(LoggerSource, "[PoeManager] Poe logical classification not supported");
                    }
                }

                //Check how we switched from 25.5W to less than 25.5W. If than less than 20secs we must be dealing with a PoE+ computer
                if ((m_powerUpEventMilliseconds - m_powerDownEventMilliseconds >= Timeout) && !m_poePlusFiltered && !m_poePlus && (allocatedPowerInWatts >= RequiredPower) && m_poeLogicalClassification)
                {
                    // The test reads m_poePlus and m_poeLogicalClassification before they are
                    // updated, so it sees the previous report. For example, a baseline of 1000 ms
                    // and a first 25.5 W grant at 25000 ms give a 24000 ms gap, which is at least
                    // 20000. If classification was already supported and the filtered PoE+ answer
                    // is still false, this counts as a recovery. A grant at 8000 ms gives a 7000
                    // ms gap and does not.
                    m_poePlusRecovered = true;
                }

                //Keep track of state (i.e. values must be initilized at startup)
                m_poePlus = allocatedPowerInWatts >= RequiredPower;
                // Stored only after the recovery test, so that the test compares against the
                // previous report.
                m_poeLogicalClassification = dllClassificationSupported;

                //Variables used for both PoeManager and GetPoeInfo (i.e need lock)
                m_poeCallbackArrived = true; //Did the Poe LLDP callback arrived?
            }
        }
        #endregion

        #region Public Section
        /// <summary>
        /// Returns true only when the agent was started in this call. When the link stays down, the
        /// agent is still created and configured but left stopped.
        /// </summary>
        public bool StartPoeClient()
        {
            bool poeClientStarted = false;

            bool bIsNetworkDown = true;
            Status retVal = Status.NotKnown;

            // Check if the Ethernet driver communication is up
            try
            {
                int speed;
                // A status other than Valid, or a thrown exception, is treated as a down link by
                // the check after this block.
                retVal = EthCardHelper.GetEthCardStatus(out bIsNetworkDown, out speed);

                // If the ethernet driver didn't respond or the link is down, try to recover the Ethernet Card
                if ((retVal != Status.Valid) || bIsNetworkDown)
                {
                    Log.LogInformation(LoggerSource, "[PoeManager] Ethernet controller or network is down. Trying to recover.");

                    // Restart the ethernet controller for my computer to recover it
                    EthCardHelper.ControlNetworkCard(true);

                    // Need to wait a certain before checking if eth card is down (usually 5 sec)
                    for (int bCount = 0; bCount < 20; bCount++)
                    {
                        // Wait 1 second before checking the status
                        Thread.Sleep(1000);

                        // Polls once per second for up to 20 seconds and stops at the first valid
                        // reading with the link up. The last reading is the one the checks below
                        // use.
                        retVal = EthCardHelper.GetEthCardStatus(out bIsNetworkDown, out speed);
                        if ((retVal == Status.Valid) && (!bIsNetworkDown))
                        {
                            break;
                        }
                    }

                    // Check if the communication is still down or the link to the switch is disabled
                    if ((retVal != Status.Valid) || (bIsNetworkDown))
                    {
                        Log.LogWarning(LoggerSource,
                            string.Format("[PoeManager] Ethernet controller is still down after recovery. Ethernet cable or Switch may have issues. Link is {0}",
                                bIsNetworkDown ? "down" : "up"), null);
                    }
                    else
                    {
                        Log.LogInformation(LoggerSource, "[PoeManager] Ethernet link was recovered");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception leaves retVal at its last value. If it never reached Valid, the
                // link is treated as down below and the agent is not started.
                Log.LogWarning(LoggerSource, "[PoeManager] Communication with Ethernet controller is failing: " + ex, ex);
            }

            if (retVal != Status.Valid)
            {
                bIsNetworkDown = true;
            }

            //Start Poe client
            try
            {
                if (m_agent == null)
                {
                    // Created once and reused across calls, while the settings below are reapplied
                    // each time.
                    m_agent = new PoeLldpAgent();
                }

                // Set parameters for internal Start() function use
                m_agent.SetRequestedPower(RequiredPower);
                m_agent.SetInitialTimeout(InitialTimeoutInSeconds);
                m_agent.SetPeriodicTimeout(PeriodicTimeoutInSeconds);


                // Only start internal agent if communication with ethernet driver is up and link is up
                // Otherwise thread scheduler will get flooded with new threads for no reason
                if (!bIsNetworkDown)
                {
                    // Always start internal agent in thread if polling enabled
                    Log.LogInformation(LoggerSource, "[PoeManager] Starting LLDP Agent");
                    // Stopwatch.Start on a running stopwatch keeps counting, so a second
                    // successful call does not reset the time since the first start.
                    m_agent.Start(PoeMessageCallback);
                    m_timeFromStart.Start();
                    // Opens the 20-second window at agent start. A PoE+ grant 20000 ms or more
                    // after this point is what the callback counts as a recovery.
                    lock (m_lock)
                    {
                        m_powerDownEventMilliseconds = m_timeFromStart.ElapsedMilliseconds;
                    }
                    // Enables GetPoeInfo and lets PausePoeClient stop the agent.
                    m_poeInitialized = true;
                    poeClientStarted = true;
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(LoggerSource, "[PoeManager] Communication with PoeLldpAgent is failing: " + ex, ex);
            }

            return poeClientStarted;
        }

        /// <summary>
        /// Always returns true. Pausing stops the agent only once it has been started, and the
        /// stopwatch keeps running during a pause.
        /// </summary>
        public bool PausePoeClient(bool pause)
        {
            //Pause Poe client
            if (m_agent != null)
            {
                if (m_agent.IsRunning && pause && m_poeInitialized)
                {
                    //Pause
                    m_agent.Stop();
                }

                //Resume (not if already resumed)
                if (!m_agent.IsRunning && !pause)
                {
                    // Resuming also starts an agent that StartPoeClient created but left stopped
                    // because the link was down, and the link is not checked again here.
                    m_agent.Start(PoeMessageCallback);
                    m_timeFromStart.Start();
                    // Resets the power-down baseline, so the 20-second window restarts at resume.
                    lock (m_lock)
                    {
                        m_powerDownEventMilliseconds = m_timeFromStart.ElapsedMilliseconds;
                    }
                    m_poeInitialized = true;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns false at once when the agent was never started. Otherwise it blocks for up to
        /// about 20.1 seconds and returns whether any report has arrived. Both outputs stay false
        /// unless a report arrived and the break below was reached.
        /// </summary>
        public bool GetPoeInfo(out bool poeLogicalClassification, out bool poePlusSupported)
        {
            poeLogicalClassification = false; //Should switch to a logical negative status after timeout instead of going to "Idle"
            poePlusSupported = false;

            //Poll PoE logical classification compliance every 100 msec for 20 seconds
            if (!m_poeInitialized)
            {
                return false;
            }

            // 201 passes, each followed by a 100 ms sleep, give about 20.1 s of waiting.
            for (int timeCounter = 0; timeCounter <= 200; timeCounter++) //20000 + 100 ms to go slightly over 20secs in order to test > Timeout (which is >=)
            {
                lock (m_lock)
                {
                    //If we reached the 20sec timeout or if PoE+ was supplied, let's filter the result of PoE+
                    if ((m_timeFromStart.ElapsedMilliseconds - m_powerDownEventMilliseconds >= Timeout) || (m_poePlus))
                    {
                        // Settles the PoE+ answer once the grant is seen, or once 20 s have passed
                        // since the baseline without it. Before that, m_poePlusFiltered keeps its
                        // previous value.
                        m_poePlusFiltered = m_poePlus;
                    }

                    if (m_poeCallbackArrived)
                    {
                        //Did we reached the timeout? (be a bit agressive if power was already provided)
                        if ((m_timeFromStart.ElapsedMilliseconds >= Timeout) || (m_poePlus))
                        {
                            // Answers early when PoE+ is already granted, and otherwise waits
                            // until 20 s after the stopwatch started. For example, a 15 W report
                            // at 3 s is held until 20 s and then gives classification true and
                            // PoE+ false. A 25.5 W report at 4 s is answered on the next pass.
                            poeLogicalClassification = m_poeLogicalClassification;
                            poePlusSupported = m_poePlusFiltered;  //Use filtered PoE+
                            break;
                        }
                    }
                }
                Thread.Sleep(100);
            }

            return m_poeCallbackArrived;
        }

        /// <summary>
        /// Reads the flag without clearing it, so repeated calls keep returning true until
        /// ResetPoePlusRecovered runs.
        /// </summary>
        public bool HasPoePlusRecovered()
        {
            bool returnvalue;
            lock (m_lock)
            {
                returnvalue = m_poePlusRecovered;
            }
            return returnvalue;
        }

        //Reset PoE+ recovery flag and return its current value.
        //This function must be call only once per agent->main app!
        public bool ResetPoePlusRecovered()
        {
            bool returnvalue;
            // Reading and clearing under one lock means a recovery set by the callback lands
            // either in this result or in the flag for the next call, and is never lost in
            // between.
            lock (m_lock)
            {
                returnvalue = m_poePlusRecovered;
                m_poePlusRecovered = false;
            }
            return returnvalue;
        }
        #endregion

        #region Private Field Section
        /// <summary>
        /// Guards every field that the agent callback writes and the public methods read.
        /// </summary>
        private Object m_lock = new Object();
        private bool m_poeCallbackArrived;
        private bool m_poeLogicalClassification;
        private bool m_poePlus;
        private bool m_poePlusFiltered;
        private bool m_poeInitialized;
        /// <summary>
        /// Null until the first StartPoeClient call.
        /// </summary>
        private PoeLldpAgent m_agent;
        private readonly Stopwatch m_timeFromStart;
        private bool m_poePlusRecovered;
        /// <summary>
        /// Baseline in stopwatch milliseconds for the 20-second tests. It is set at agent start or
        /// resume and on each drop below 25.5 W.
        /// </summary>
        private long m_powerDownEventMilliseconds;
        private long m_powerUpEventMilliseconds;
        #endregion
    }
}
