/*
 * Keeps the local clock in line with a patroller's by polling its SNTP service over WCF on a
 * timer. Initialize first tears down any earlier connection through Stop. It then opens the WCF
 * client at the URL built from the address and port, and only if that succeeds starts a timer that
 * fires at once and then every 10 seconds. Each tick takes ten timed samples, picks one by
 * SynchData's ordering, and shifts the Windows clock by that sample's offset when the offset
 * exceeds 100 ms. After a pass completes, the timer slows to every 10 minutes. The sample list,
 * timer and connection are only used under one lock, so Initialize, Stop and ticks never run at
 * the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QualaZo.Common.Objects.PlateReader.Interface;
using QualaZo.Common.Objects.Sntp;
using QualaZo.Common.Utilities;
using QualaZo.Common.Utilities.Time;
using ClockSynchronization = Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Time.ClockSynchronization;
using Time = Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Time.Time;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.Patroller.v201309
{
    /// <summary>
    /// SNTP client that will query a patroller SNTP server to obtain its local time in a WCF query using:
    ///     http://{patrollerAddress}:{patrollerSntpPort}/Sntp
    /// Note: The patroller WCF client needs to be closed via PatrollerSntpClient.Stop before disposing this SntpClient class.
    /// </summary>
    public class PatrollerSntpClient : QualaZo.Common.Utilities.WCF.WcfClient<IPatrollerSntpServer>
    {
        private const string SourceName = "Patroller Extension (SNTP)";

        public string PatrollerAddress { get; private set; }

        public int PatrollerSntpPort { get; private set; }

        private readonly IPlateReader m_plateReader;
        private readonly object m_lock = new object();
        /// <summary>
        /// Holds samples from the current pass only; it is cleared at the start of each
        /// SynchronizeClock and is only touched while m_lock is held.
        /// </summary>
        private readonly List<SynchData> m_synchDatas = new List<SynchData>();

        private System.Threading.Timer m_timeSynchronizationTimer;
        private volatile bool m_synchronizingTime;

        /// <summary>
        /// plateReader may be null; each use below is null-checked, and with null the clock is
        /// still set but the reader and cameras are not notified.
        /// </summary>
        public PatrollerSntpClient(IPlateReader plateReader)
            : base("PatrollerSntpClient")
        {
            m_plateReader = plateReader;
        }

        public void Initialize(string patrollerAddress, int patrollerSntpPort)
        {
            lock (m_lock)
            {
                // Stop runs first so that a second Initialize disposes the old timer and
                // connection before the address changes. The lock is reentrant, so the nested lock
                // in Stop does not deadlock.
                Stop();

                PatrollerAddress = patrollerAddress;
                PatrollerSntpPort = patrollerSntpPort;

                var wcfUrl = $"http://{patrollerAddress}:{patrollerSntpPort}/Sntp";

                // Initialize the wcf client
                if(!Initialize(wcfUrl))
                {
                    Logger.Log.LogWarning(SourceName, "Could not initialize WCF client for patroller SNTP service at: " + wcfUrl, null);
                    // On failure no timer is created, so no synchronization runs until Initialize
                    // is called again.
                    return;
                }

                Logger.Log.LogInformation(SourceName, "SNTP client connected at: " + wcfUrl);

                // A due time of zero starts the first pass right away on a pool thread; the 10 s
                // period is the retry rate until a pass completes and lengthens it.
                m_timeSynchronizationTimer = new System.Threading.Timer(TimeToSynchronizeClock, null, TimeSpan.Zero, TimeSpan.FromSeconds(10));
            }
        }

        public void Stop()
        {
            lock (m_lock)
            {
                if (m_timeSynchronizationTimer != null)
                {
                    Logger.Log.LogInformation(SourceName, "Stopping SNTP server (stopping time synchronization, too).");
                    m_timeSynchronizationTimer.Dispose();
                    m_timeSynchronizationTimer = null;
                }

                // Stop WCF client
                TerminateExistingConnection();
            }
        }

        /// <summary>
        /// Synchronizes the current machine's time with the server.
        /// Call this method periodically to ensure the client and server keep in sync.
        /// </summary>
        public void SynchronizeClock()
        {
            lock (m_lock)
            {
                if (!IsConnected)
                {
                    Logger.Log.LogWarning(SourceName, "Must connect to SNTP server before trying to synchronize time.", null);
                    return;
                }

                m_synchDatas.Clear();

                const int nbTestQueries = 10;
                // If any of the ten queries throws, the pass is abandoned without touching the
                // clock. The timer keeps its current period, so the next attempt comes at the next
                // tick.
                for (var i = 0; i < nbTestQueries; i++)
                {
                    if (!AccumulateServerDateTime())
                    {
                        return;
                    }
                }

                SetClockAccordingToRoundTripData();
            }
        }

        private bool AccumulateServerDateTime()
        {
            try
            {
                // Local time is read just before and just after the call, so the two readings
                // bracket the server's time; object initializers assign in the order written.
                var sd = new SynchData
                {
                    RequestTransmission = DateTime.Now,
                    ServerDateTime = ServiceInterface.GetServerDateTime(),
                    ResponseReception = DateTime.Now
                };

                m_synchDatas.Add(sd);
                return true;
            }
            catch (Exception e)
            {
                Logger.Log.LogWarning(SourceName, "Could not retrieve time from SNTP server. Time synchronization skipped.", e);
                return false;
            }
        }

        private void SetClockAccordingToRoundTripData()
        {
            try
            {
                if (m_synchDatas.Count < 2)
                {
                    Logger.Log.LogWarning(SourceName, "Not enough time offset samplings to perform time adjustment. Time synchronization skipped.", null);
                    return;
                }

                // Min uses SynchData's own comparison. The offset is in milliseconds and is
                // positive when the local clock is behind the server, which is the sign the log
                // text and AddMilliseconds below rely on.
                var offsetData = m_synchDatas.Min(s => s);
                var offsetTime = offsetData.PresumedOffsetFromHalfRoundTripInMilliseconds;

                // The IP round trip time is too high for the offset to be trusted
                if (offsetData.RoundTripDuration > TimeSpan.FromSeconds(1))
                {
                    // Returning here also skips the switch to a 10 minute period, so a slow link
                    // keeps retrying every 10 s.
                    Logger.Log.LogInformation(SourceName, $"Clock offset ({offsetTime} ms) was ignored. Roundtrip delay ({offsetData.RoundTripDuration}) is too high.");
                    return;
                }

                Logger.Log.LogDebug(SourceName, $"Local clock is {offsetTime} ms {((offsetTime > 0) ? "behind" : "ahead")} of server clock.", null);

                var offsetTimeAbsoluteValue = Math.Abs(offsetTime);
                // Example: an offset of 250 prepares the reader, sets the clock to Now + 250 ms,
                // then resyncs the camera clocks. An offset of -80 changes nothing here, but the
                // pass still marks the clock synchronized below.
                if (offsetTimeAbsoluteValue > 100)
                {
                    if (m_plateReader != null)
                    {
                        m_plateReader.PrepareForSystemTimeChange();
                    }

                    // Above 30000 ms only the log level changes; the adjustment is the same.
                    if (offsetTimeAbsoluteValue > 30000)
                    {
                        // Time changes this big are likely caused by someone messing up with the PC
                        Logger.Log.LogWarning(ServiceName, $"{((offsetTime > 0) ? "Adding" : "Substracting")} {offsetTimeAbsoluteValue} ms to local clock (substantial time warp).", null);
                    }
                    else
                    {
                        Logger.Log.LogInformation(ServiceName, $"{((offsetTime > 0) ? "Adding" : "Substracting")} {offsetTimeAbsoluteValue} ms to local clock.");
                    }

                    // DateTime.Now is read again at this moment, so the offset is applied to the
                    // current time rather than to the sample's time.
                    Time.SetWindowsDateTime(DateTime.Now.AddMilliseconds(offsetTime));
                    Logger.Log.LogInformation(SourceName, $"Local clock is now {DateTime.Now}.");

                    if (m_plateReader != null)
                    {
                        m_plateReader.SynchronizeCameraClocks();
                    }
                }
                else
                {
                    Logger.Log.LogDebug(SourceName, $"Clock difference is below {100d} ms. Not adjusting the clock.", null);
                }

                // Re-declare it as synchronized since we re-started a sync successfully
                ClockSynchronization.Instance.IsClockSynchronized = true;

                // Once we got a time, next time is in 10 minutes. If we don't succeed, client will call us again until one does
                m_timeSynchronizationTimer.Change(TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10));
            }
            catch (Exception e)
            {
                // An exception raised before the last two steps leaves the synchronized flag and
                // the 10 s timer period unchanged, so the next tick retries.
                Logger.Log.LogWarning(SourceName, "Exception in SetWindowsTimeAccordingToAverageOffset", e);
            }
        }

        /// <summary>
        /// Timer callback. It takes m_lock, so ticks wait behind Initialize, Stop and any pass in
        /// progress. m_synchronizingTime is cleared in finally, so a pass that throws does not
        /// block later ticks.
        /// </summary>
        private void TimeToSynchronizeClock(object obj)
        {
            lock (m_lock)
            {
                if (m_synchronizingTime)
                {
                    return;
                }

                m_synchronizingTime = true;
                try
                {
                    SynchronizeClock();
                }
                finally
                {
                    m_synchronizingTime = false;
                }
            }
        }
    }
}
