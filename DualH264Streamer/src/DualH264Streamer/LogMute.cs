using System;
using System.Diagnostics;

namespace DualH264Streamer
{
    /// <summary>
    /// This class manages n log per unit of time and will allow or deny log accordingly
    /// </summary>
    public static class LogMute
    {
        #region  Private

        private static readonly Stopwatch s_StopWatch = new Stopwatch();

        private const string LoggerSource = "Video Encoder";
        private const string LoggerVerboseSource = LoggerSource + " (Verbose)";

        // The maximum number of log accepted per minutes period.
        private const uint MaxLogCountPerPeriod = 200;

        // The number of seconds per period.
        private const long LogPeriod = 60; // One minute period.

        // The number of seconds to mute per logging rate.
        private const long LogMutePeriod = 60 * 10; // Ten minute mute.

        // Number of log received since last time we got within the limit.
        private static uint s_logCounter;

        // Number of millisecond since start of period.
        private static long s_periodCounter;

        // Current log mute state.
        private static bool s_logMuted;

        // Previous time spot in milliseconds.
        private static long s_lastTime;

        private static bool s_reentry;

        private static readonly object s_lock = new object();

        #endregion

        #region Public Methods

        /// <summary>
        /// Predicate if log is muted by logging rate manager.
        /// </summary>
        /// <returns>True : Log is allowed; False : Log has been muted</returns>
        public static bool IsLogAllowed()
        {
            lock (s_lock) {
                var wasLogMuted = s_logMuted;
                CheckLoggingRate();
                return !wasLogMuted;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Check the logging rate to see if within limit or muted.
        /// </summary>
        private static void CheckLoggingRate()
        {
            if (s_reentry) {
                return;
            }

            // First, get the number of milliseconds elapsed since last time we did a logging rate check.
            long curTime = s_StopWatch.ElapsedMilliseconds;
            long elapsedTime = curTime - s_lastTime;
            // Keep the stop watch running.
            s_StopWatch.Start();
            // Process and adjust internal variables if we have a valid elapsed time.
            if (elapsedTime > 0) {
                TimerEntryPoint(elapsedTime);
            }
            s_lastTime = curTime;

            // Second, increment our logging counter.
            ++s_logCounter;

            // If we have reached our limit, then mute the log.
            if (s_logCounter >= MaxLogCountPerPeriod) {
                if (!s_logMuted) {

                    s_reentry = true;
                    Log.LogWarning(LoggerSource,
                        $"[CheckLoggingRate] {LoggerSource} Logging rate too high! Muting log for {LogMutePeriod / 60} minutes", null);
                    s_reentry = false;
                }

                s_logMuted = true;
            }
        }

        /// <summary>
        /// Timer entry point used to process logging rate periodicaly.
        /// </summary>
        /// <param name="elapsedMilliSeconds">Number of millisecond since last call to this method.</param>
        private static void TimerEntryPoint(long elapsedMilliSeconds)
        {
            // Update elapsed period.
            s_periodCounter += elapsedMilliSeconds;

            if (s_logMuted) {
                // Check if the mute period ended we can reset the counters so log can start again.
                if (s_periodCounter >= LogMutePeriod * 1000) {
                    // Reset to 0 so we can restart logging and statistics.
                    s_logCounter = 0;
                    s_periodCounter = 0;
                    s_logMuted = false;
                    s_reentry = true;
                    Log.LogInformation(LoggerSource, $"[TimerEntryPoint] {LoggerSource} Logging re-enabled after a mute");
                    s_reentry = false;
                }
            }
            else {
                // Check if a logging period has ended, then reset our log counter in order to start a new period.
                if (s_periodCounter >= LogPeriod * 1000) {
                    // Reset to 0 so we can restart logging period.
                    s_logCounter = 0;
                    s_periodCounter = 0;
                }
            }
        }

        #endregion
    }
}
