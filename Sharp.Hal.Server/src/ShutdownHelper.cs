extern alias servicemanager;
using System;
using System.Collections.Generic;
using servicemanager::System.ServiceProcess;
using System.Threading;

namespace Lantedor.Sharp.Hal
{
    /// <summary>
    /// Class used to trigger a shutdown state through HAL.
    /// </summary>
    public static class ShutdownHelper
    {
        private const string LoggerSource = "Sharp HAL";
        private const String LoggerVerboseSource = LoggerSource + " (Verbose)";

        /// <summary>
        /// Timeout period used to wait for service status change (Start, Stop, Restart).
        /// </summary>
        private const int ServiceTimeout = 30;

        /// <summary>
        /// Specifies if a system shutdown is ongoing.
        /// </summary>
        public static bool ShutdownInProgress { get; private set; }

        /// <summary>
        /// Dictionary of all requester that asked for a shutdown, with the remaining time before shutdown is triggered (0 means no timeout).
        /// </summary>
        private static Dictionary<string, int> shutdownRequests = new Dictionary<string, int>();

        /// <summary>
        /// Dictionary of all requester that asked to hold on a eventual shutdown with a remaining holding time.
        /// </summary>
        private static Dictionary<string, int> holdRequests = new Dictionary<string, int>();

        /// <summary>
        /// Sends a shutdown request. If the requester is the first one to request a shutdown, stop the plateReader service and do the shutdown.
        ///If it's not the first one to send a request or to hold the shutdown it will add the requester to a dictionary and this function will remain active until: All hold requests are released, plateReader is stopped, and shutdown is executed.
        /// </summary>
        /// <param name="requester">The name of the requester.</param>
        /// <param name="timeout">The holding time</param>
        /// <returns>Remaining holding time. If there are only shutdown requests it returns zero.</returns>
        public static int RequestShutdown(string requester, uint timeout)
        {
            if (ShutdownInProgress)
            {
                Log.LogInformation(LoggerSource, string.Format("Shutdown request by: {0} denied. Shutting down system in process.", requester));
                return 0;
            }

            string tempRequester;
            int ret = IsHoldActive(0, out tempRequester);
            if (ret == 0)
            {
                Log.LogInformation(LoggerSource, string.Format("Shutdown request by: {0} . Shutting down system started.", requester));
                ChangePlateReaderServices(false);
                Shutdown();
            }
            else
            {
                shutdownRequests[requester] = (int)timeout;
                Log.LogInformation(LoggerSource, string.Format("Shutdown request by: {0} postponed, because {1} is holding the Shutdown. Holding timeout for {2} seconds max.", requester, tempRequester, ret));
            }

            return ret;
        }

        /// <summary>
        /// Sends a request to hold a possible shutdown
        /// </summary>
        /// <param name="holdingRequester">The name of the holding requester.</param>
        /// <param name="timeout">The holding time</param>
        /// <returns>Remaining holding time.</returns>
        public static int RequestHoldShutdown(string holdingRequester, uint timeout)
        {
            if (ShutdownInProgress)
            {
                Log.LogInformation(LoggerSource, string.Format("Shutdown hold request by: {0} denied. Shutting down system in process.", holdingRequester));
                return 0;
            }

            holdRequests[holdingRequester] = (int)timeout;
            string longestHolder;
            int ret = IsHoldActive(0, out longestHolder);
            Log.LogInformation(LoggerSource, string.Format("Shutdown hold request by: {0}. Holding timeout for {1} seconds max.", holdingRequester, ret));
            return ret;
        }

        /// <summary>
        /// Cancel a holding request. If it was the last one. The shutdown will proceed.
        /// </summary>
        /// <param name="holdingRequester">The name of the holding requester to cancel.</param>
        /// <returns>Return <c>true</c> if the holding requester has been found and removed.</returns>
        public static bool CancelHoldShutdown(string holdingRequester)
        {
            Log.LogInformation(LoggerSource, string.Format("Shutdown hold request by: {0} cancelled.", holdingRequester));
            return holdRequests.Remove(holdingRequester);
        }

        /// <summary>
        /// Cancel a shutdown request.
        /// </summary>
        /// <param name="holdingRequester">The name of the requester to cancel.</param>
        /// <returns>Return <c>true</c> if the holding requester has been found and removed.</returns>
        public static bool CancelShutdown(string holdingRequester)
        {
            Log.LogInformation(LoggerSource, string.Format("Shutdown request by: {0} cancelled.", holdingRequester));
            return shutdownRequests.Remove(holdingRequester);
        }

        /// <summary>
        /// Entry point for calculting holding time and checking for eventual shutdown request.
        /// </summary>
        /// <param name="elapsedSeconds">Elapsed time since last call</param>
        public static void TimerEntryPoint(int elapsedSeconds)
        {
            string tempRequester;
            int ret = IsHoldActive(elapsedSeconds, out tempRequester);
            bool shutdownRequested = IsShutdownRequested(elapsedSeconds, out tempRequester);
            if (ret <= 0 && shutdownRequested)
            {
                shutdownRequests.Remove(tempRequester);
                Log.LogInformation(LoggerSource, string.Format("Shutdown hold removed. Executing Shutdown request by: {0} . Shutting down system started.", tempRequester));
                ChangePlateReaderServices(false);
                Shutdown();
            }
        }

        /// <summary>
        /// Asks for a service to start or stop. If no errors occur, the service will be in one of the following states: Running, ContinuePending, or PausePending. These pending states will finish on their own.
        /// </summary>
        /// <param name="serviceName">The name of the running service.</param>
        private static bool SetRunningStatus(string serviceName, bool wantRunning)
        {
            var somethingDone = false;
            using (var service = new ServiceController(serviceName))
            {
                if (service.Status == (wantRunning ? ServiceControllerStatus.StartPending : ServiceControllerStatus.StopPending))
                {
                    // Waiting for the pending change to be complete first
                    service.WaitForStatus(wantRunning ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(ServiceTimeout));
                }

                if(service.Status != (wantRunning ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped))
                {
                    Log.LogInformation(LoggerSource, string.Format("{0} {1}", wantRunning ? "Starting" : "Stopping", serviceName));
                    if (wantRunning)
                    {
                        service.Start();
                    }
                    else
                    {
                        service.Stop();
                    }

                    service.WaitForStatus(wantRunning ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(ServiceTimeout));
                    Thread.Sleep(5000);
                    somethingDone = true;
                }
                Log.LogInformation(LoggerSource, string.Format("{1} is now {0}", wantRunning ? "running" : "stopped", serviceName));
            }

            return somethingDone;
        }

        internal static void StartService(string serviceName)
        {
            if (serviceName == null)
            {
                return;
            }

            try
            {
                Log.LogDebug(LoggerVerboseSource, string.Format("Received a request to start service '{0}'.", serviceName));
                using (var service = new ServiceController(serviceName))
                {
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        Log.LogDebug(LoggerVerboseSource, string.Format("Service '{0}' was already running.", serviceName));
                        return;
                    }

                    if (service.Status == ServiceControllerStatus.PausePending)
                    {
                        Log.LogDebug(LoggerVerboseSource, string.Format("Waiting for service '{0}' to pause.", serviceName));
                        service.WaitForStatus(ServiceControllerStatus.Paused);
                    }

                    service.Refresh();
                    if (service.Status == ServiceControllerStatus.StopPending)
                    {
                        Log.LogDebug(LoggerVerboseSource, string.Format("Waiting for service '{0}' to stop.", serviceName));
                        service.WaitForStatus(ServiceControllerStatus.Stopped);
                    }

                    service.Refresh();
                    if (service.Status == ServiceControllerStatus.ContinuePending)
                    {
                        Log.LogDebug(LoggerVerboseSource, string.Format("Waiting for service '{0}' to resume.", serviceName));
                        service.WaitForStatus(ServiceControllerStatus.Running);
                    }

                    service.Refresh();
                    if (service.Status == ServiceControllerStatus.StartPending)
                    {
                        Log.LogDebug(LoggerVerboseSource, string.Format("Waiting for service '{0}' to start.", serviceName));
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                    }

                    service.Refresh();
                    if (service.Status != ServiceControllerStatus.Running)
                    {
                        Log.LogDebug(LoggerVerboseSource, string.Format("Starting service '{0}' and waiting for it to be started.", serviceName));
                        if (service.Status == ServiceControllerStatus.Paused)
                            service.Continue();
                        else
                            service.Start();
                    }

                    TimeSpan waitTime = TimeSpan.FromSeconds(60);
                    service.WaitForStatus(ServiceControllerStatus.Running, waitTime);
                    service.Refresh();

                    if (service.Status != ServiceControllerStatus.Running)
                    {
                        Log.LogWarning(LoggerSource, string.Format("Could not start service '{0}' within {1} seconds (status = {2}).", serviceName, waitTime.TotalSeconds, service.Status));
                    }
                    else
                    {
                        Log.LogInformation(LoggerSource, string.Format("Successfully started service '{0}'.", serviceName));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(LoggerSource, string.Format("Failed to start service '{0}'.", serviceName), ex);
            }
        }

        /// <summary>
        /// Starts or stops the PlateReader services.
        /// </summary>
        internal static bool ChangePlateReaderServices(bool wantRunning)
        {
            bool somehingDone = false;
            try
            {
                foreach (var serviceName in new[] { "LantedorPlateReader" })
                {
                    somehingDone = SetRunningStatus(serviceName, wantRunning);
                }
            }
            catch (InvalidOperationException)
            {
                Log.LogWarning(LoggerSource, "No PlateReader found to " + (wantRunning ? "start" : "stop"));
            }
            catch (Exception e)
            {
                Log.LogWarning(LoggerSource, "No PlateReader found to " + (wantRunning ? "start" : "stop"), e);
            }

            return somehingDone;
        }

        private static void Shutdown()
        {
            if (ShutdownInProgress)
            {
                return;
            }

            ShutdownInProgress = true;
            var shutdownStartInfo = new System.Diagnostics.ProcessStartInfo("shutdown", @"/s /t 5") { CreateNoWindow = true, UseShellExecute = false };
            System.Diagnostics.Process.Start(shutdownStartInfo);
        }

        private static int IsHoldActive(int decrementTime, out string requester)
        {
            int max = 0;
            requester = "";

            Dictionary<string, int> requests = new Dictionary<string, int>(holdRequests);
            foreach (KeyValuePair<string, int> row in requests)
            {
                if ((row.Value - decrementTime) > 0)
                {
                    holdRequests[row.Key] = row.Value - decrementTime;
                    if ((row.Value - decrementTime) > max)
                    {
                        max = row.Value - decrementTime;
                        requester = row.Key;
                    }
                }
                else
                {
                    Log.LogInformation(LoggerSource, string.Format("Shutdown hold request by: {0} timed out. Removing hold", row.Key));
                    holdRequests.Remove(row.Key);
                }
            }
            return max;
        }

        private static bool IsShutdownRequested(int decrementTime, out string requester)
        {
            bool temp = false;
            requester = "";

            Dictionary<string, int> requests = new Dictionary<string, int>(shutdownRequests);
            foreach (KeyValuePair<string, int> row in requests)
            {
                if (row.Value != 0)
                {
                    if ((row.Value - decrementTime) > 0)
                    {
                        shutdownRequests[row.Key] = row.Value - decrementTime;
                        temp = true;
                        requester = row.Key;
                    }
                    else
                    {
                        Log.LogInformation(LoggerSource, string.Format("Shutdown request by: {0} timed out. Removing Shutdown request", row.Key));
                        shutdownRequests.Remove(row.Key);
                    }
                }
                else
                {
                    temp = true;
                    requester = row.Key;
                }
            }
            return temp;
        }
    }
}
