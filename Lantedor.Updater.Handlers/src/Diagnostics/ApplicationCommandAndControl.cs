namespace Lantedor.Updater.Handlers.Diagnostics
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using Lantedor.Updater.Shared;
    using Lantedor.Updater.Shared.Communication.DataContracts;
    using Lantedor.Updater.Shared.Configuration;
    using Lantedor.Updater.Shared.Diagnostics;
    using Lantedor.Updater.Shared.Enumerations;

    internal sealed class ApplicationCommandAndControl : CommandAndControlBase
    {
        private readonly IApplicationService m_applicationService;
        private readonly AutoResetEvent m_applicationHasReconnectedEvent = new AutoResetEvent(false);

        public ApplicationCommandAndControl(IApplicationService applicationService)
        {
            m_applicationService = applicationService;
        }

        #region IDisposable members

        protected override void Dispose(bool disposing)
        {
            if (Disposed == false)
            {
                if (disposing)
                {
                    m_applicationHasReconnectedEvent.Close();
                }
            }
            base.Dispose(disposing);
        }

        #endregion

        #region CommandAndControlBase members

        public override IntPtr GetUserToken(Application application)
        {
            return ProcessAsUser.GetPrimaryToken(application.ProcessId);
        }

        public override void HandleApplicationReconnection(Application application)
        {
            m_reconnectedApplication = application;
            m_applicationHasReconnectedEvent.Set();
        }

        public override Result Restart(Application application, Manifest manifest, IntPtr userToken)
        {
            var result = new Result
                         {
                             ResultState = Result.State.Error,
                             Failure = Failure.Unknown
                         };

            if (LaunchApplication(application, result, userToken) == false)
                return result;

            using (Process process = GetProcess(application, result))
            {
                if (process == null)
                    return result;

                if (WaitForGreetings(process, result) == false)
                    return result;
            }

            m_reconnectedApplication.ProcessId = application.ProcessId;

            Logger.Instance.WriteInfo(TraceSourceType.Application, "Application has successfully been restarted.");

            result.ResultState = Result.State.Success;

            return result;
        }

        public override Result Shutdown(Application application, Manifest manifest)
        {
            return StopApplication(application);
        }

        #endregion

        #region Class methods
        private static void KillProcess(Process process)
        {
            if (process == null)
                return;

            try
            {
                process.Kill();
                process.WaitForExit();
            }
            catch (Exception e)
            {
                Logger.Instance.WriteError($"Error while killing process: {e.Message}");
            }
        }

        private static bool LaunchApplication(Application application, Result result, IntPtr userToken)
        {
            int processId;
            string commandLine = Path.Combine(application.InstallationPath, application.CommandLine);
            bool startedProcess = ProcessAsUser.Launch(commandLine, userToken, out processId);

            if (startedProcess == false)
            {
                result.Failure = Failure.ApplicationCouldNotBeRestarted;
                Logger.Instance.WriteError("Application could not be restarted.");
                return false;
            }

            application.ProcessId = processId;

            return true;
        }

        private static Process GetProcess(Application application, Result result)
        {
            try
            {
                return Process.GetProcessById(application.ProcessId);
            }
            catch (ArgumentException)
            {
                result.Failure = Failure.ApplicationCrashed;
                Logger.Instance.WriteError("Application has crashed.");
                return null;
            }
        }

        private static bool WaitForProcessToShutdown(int processId, TimeSpan duration)
        {
            Process processToWaitFor;
            try
            {
                processToWaitFor = Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                return true;
            }

            using (processToWaitFor)
            {
                bool processExited = processToWaitFor.WaitForExit((int) duration.TotalMilliseconds);
                if (processExited && UpdaterServiceConfiguration.IsInSystemTesting() == false)
                {
                    // Leave time for the OS to proceed to the termination of the process (files handle liberation, for instance.)
                    Thread.Sleep(5000);
                }

                // Be sure to get live answer.
                processToWaitFor.Refresh();
                return processToWaitFor.HasExited;
            }
        }

        private Result StopApplication(Application application)
        {
            var result = new Result { ResultState = Result.State.Error };

            Logger.Instance.WriteDebug(TraceSourceType.Application, $"Shutting down application #{application.ProcessId}.");

            if (m_applicationService != null)
            {
                m_applicationService.Shutdown();
            }

            if (WaitForProcessToShutdown(application.ProcessId, m_applicationExitTimeout))
            {
                result.ResultState = Result.State.Success;
                return result;
            }

            Logger.Instance.WriteWarning(TraceSourceType.Application,
                                                      $"Application did not exit after : {m_applicationExitTimeout.TotalSeconds} sec.");

            var tryStoppingAttempts = 0;
            bool notificationToOtherResourcesSucceeded = false;
            while (notificationToOtherResourcesSucceeded == false && tryStoppingAttempts < 3)
            {
                try
                {
                    using (Process processToKill = Process.GetProcessById(application.ProcessId))
                    {
                        processToKill.Kill();
                    }

                    if (WaitForProcessToShutdown(application.ProcessId, m_applicationExitTimeout) == false)
                    {
                        Logger.Instance.WriteError(TraceSourceType.Application,
                                                                "Application is still alive after being killed. Update aborted.");

                        result.Failure = Failure.CouldNotShutdownApplication;
                        return result;
                    }

                    // The process has successfully been stopped
                    notificationToOtherResourcesSucceeded = true;
                }
                catch (ArgumentException)
                {
                    // The application is not running, we have nothing to do, we can move on.
                    notificationToOtherResourcesSucceeded = true;
                }
                catch (Exception e)
                {
                    Logger.Instance.WriteError(TraceSourceType.Application,
                                                            $"Exception while trying to kill the application: {e.Message}");

                    tryStoppingAttempts++;
                    Thread.Sleep(500);
                }
            }

            result.ResultState = notificationToOtherResourcesSucceeded ? Result.State.Success : Result.State.Error;
            result.Failure = notificationToOtherResourcesSucceeded ? Failure.None : Failure.CouldNotShutdownApplication;

            return result;
        }

        private bool WaitForGreetings(Process process, Result result)
        {
            using (var processHasExitedEvent = new AutoResetEvent(false))
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        if (process.WaitForExit((int) m_sanityTimeout.TotalMilliseconds + (int) m_greetingsTimeout.TotalMilliseconds))
                        {
                            processHasExitedEvent.Set();
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // Application has bee shutdown
                    }
                });
                Logger.Instance.WriteDebug(TraceSourceType.Application,
                                                        $"Waiting {m_greetingsTimeout.TotalSeconds} sec for the process #{process.Id} to reconnect.");

                int notificationIndex = WaitHandle.WaitAny(new WaitHandle[] { m_applicationHasReconnectedEvent, processHasExitedEvent }, m_greetingsTimeout);
                switch (notificationIndex)
                {
                    case WaitHandle.WaitTimeout:
                        Logger.Instance.WriteError(TraceSourceType.Application,
                                                                string.Format("Application has not reconnected the service after {0} sec.", m_greetingsTimeout.TotalSeconds));

                        result.Failure = Failure.TimeoutWaitingForApplicationToReconnect;
                        KillProcess(process);
                        return false;
                    case 1:
                        Logger.Instance.WriteError(TraceSourceType.Application,
                                                                $"Application running in process #{process.Id} has exited within {m_greetingsTimeout.TotalSeconds} sec.");

                        result.Failure = Failure.ApplicationCrashed;
                        return false;
                }

                // Sanity check, wait x seconds more to check if the process is exiting.
                Logger.Instance.WriteDebug(TraceSourceType.Application,
                                                        $"Waiting {m_sanityTimeout.TotalSeconds} sec for the process #{process.Id} to crash.");

                if (processHasExitedEvent.WaitOne(m_sanityTimeout))
                {
                    Logger.Instance.WriteError(TraceSourceType.Application,
                                                            $"Application in process #{process.Id} stopped running during the sanity check.");

                    result.Failure = Failure.ApplicationCrashed;
                    return false;
                }
            }
            return true;
        }

        private Application m_reconnectedApplication;
        #endregion
    }
}
