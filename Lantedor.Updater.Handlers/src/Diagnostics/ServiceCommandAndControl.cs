namespace Lantedor.Updater.Handlers.Diagnostics
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Lantedor.Updater.Shared;
    using Lantedor.Updater.Shared.Communication.DataContracts;
    using Lantedor.Updater.Shared.Diagnostics;
    using Lantedor.Updater.Shared.Enumerations;
    using System.ServiceProcess;
    using Failure = Lantedor.Updater.Shared.Enumerations.Failure;

    /// <summary>
    /// Implementation of <see cref="ICommandAndControl"/> used to manage application that run as windows service.
    /// It is also able to manage Engine which are not services but which are launched with processes. The engine is started first, then there is no problem.
    /// But stopping it is more complex because there is no way to wait until the engine has stopped.
    /// </summary>
    internal sealed class ServiceCommandAndControl : CommandAndControlBase
    {
        private readonly Timer m_pingTimer;
        private readonly IProgressReport m_progressReport;
        private readonly AutoResetEvent m_greetingsReceivedEvent = new AutoResetEvent(false);

        private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan ServiceStartTimeout = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan ServiceStopTimeout = TimeSpan.FromSeconds(90);

        public ServiceCommandAndControl(IProgressReport progressReport)
        {
            if (progressReport == null)
            {
                throw new ArgumentNullException("progressReport", "An instance of OperationProgress has not been specified.");  // Not localized
            }
            m_progressReport = progressReport;
            m_pingTimer = new Timer(OnPingTimerElapsed, null, Timeout.Infinite, Timeout.Infinite);
        }

        protected override void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                if (disposing)
                {
                    if (m_pingTimer != null)
                    {
                        m_pingTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        m_pingTimer.Dispose();
                    }
                    m_greetingsReceivedEvent.Close();
                }
            }
            base.Dispose(disposing);
        }

        #region ICommandAndControl

        public override void HandleApplicationReconnection(Application application)
        {
            m_greetingsReceivedEvent.Set();
        }

        public override Result Restart(Application application, Manifest manifest, IntPtr userToken)
        {
            if (application == null)
            {
                throw new ArgumentNullException("application", "The application must be specified.");  // Not localized
            }

            if (manifest == null)
            {
                throw new ArgumentNullException("manifest", "The manifest must be specified.");  // Not localized
            }

            return StartServiceAndDependencies(application, manifest);
        }

        public override Result Shutdown(Application application, Manifest manifest)
        {
            if (application == null)
            {
                throw new ArgumentNullException("application", "The application must be specified.");  // Not localized
            }

            if (manifest == null)
            {
                throw new ArgumentNullException("manifest", "The manifest must be specified.");  // Not localized
            }

            if (!application.RunAsService)
            {
                return StopApplication(application);
            }

            return StopServiceAndDependencies(application, manifest);
        }

        #endregion

        #region Private methods

        private void OnPingTimerElapsed(object state)
        {
            try
            {
                SendPing();
            }
            catch (ObjectDisposedException)
            {
                //Nevermind. The service is probably stopped.
            }
        }

        /// <summary>
        /// Determine if the specified application is the one used to manage the service dependencies.
        /// Used to shut down the service dependencies.
        /// </summary>
        /// <param name="application"></param>
        /// <returns></returns>
        private static bool IsServiceDependency(Application application)
        {
            // The service dependency description are named 'Unsupported Application' in the manifest
            return application is UnsupportedApplication;
        }

        /// <summary>
        /// Wait the application end up for the specified duration. If things are not evolving, it is killed and we try to determine if it has been really killed.
        /// </summary>
        /// <param name="processId">Id of the process to wait to stop.</param>
        /// <param name="exitTimeout">The timeout of the wait.</param>
        /// <returns><c>True</c> If we are sure the application has stopped. <c>False</c> if we can't say, the application may still be running.</returns>
        private static bool MakeSureProcessIsKilled(uint processId, TimeSpan exitTimeout)
        {
            Process process;
            try
            {
                process = Process.GetProcessById((int)processId);
                //Wait a bit and kill the process if we need.
                if (process.WaitForExit((int)exitTimeout.TotalMilliseconds) || process.HasExited)
                {
                    return true;
                }
                try
                {
                    process.Kill();
                }
                catch (Exception ex)
                {
                    Logger.Instance.WriteError(String.Format("Error while stopping process: {0}", ex.Message));  // Not localized
                    //we give up. We will try another way.
                }
            }
            catch (ArgumentException)
            {
                //Not Logging. We consider the application as stopped since we are not able to find it!
                return true;
            }


            //Last attempt before giving up: wait once more for the process to exit.
            try
            {
                return process.WaitForExit((int)exitTimeout.TotalMilliseconds) || process.HasExited;
            }
            catch (ArgumentException)
            {
                return true;
            }
        }

        /// <summary>
        /// Determine if we should skip the start of the Lantedor Portal.
        /// </summary>
        /// <param name="application"></param>
        /// <returns>False if we should (really) start the service. True if no need start the service because the PlateReader will handle it.</returns>
        private static bool SkipLantedorPortal(Application application)
        {
            //Manage the lantedor portal here. Don't start it if the PlateReader is present and the version is at least the right one
            string pictureTagReaderExe = Path.Combine(application.InstallationPath, "Lantedor.LicensePlateManagement.PlateReader.exe");

            if (!File.Exists(pictureTagReaderExe))
            {
                Logger.Instance.WriteWarning(TraceSourceType.LogicalMessages, string.Format("The LantedorPortal will be started: the PlateReader executable has not been found in {0}.", pictureTagReaderExe));   // Not localized
                return false;
            }

            FileVersionInfo info = System.Diagnostics.FileVersionInfo.GetVersionInfo(pictureTagReaderExe);
            if (info.FileMajorPart < Constants.LastSharpOsWithPortal.Major)
            {
                Logger.Instance.WriteInfo(TraceSourceType.LogicalMessages, string.Format("The Lantedor Portal will be started: the PlateReader executable has version {0} which supports the Lantedor Portal.", info.FileVersion));    // Not localized
                return false;
            }

            if (info.FileMajorPart > Constants.LastSharpOsWithPortal.Major)
            {
                Logger.Instance.WriteInfo(TraceSourceType.LogicalMessages, string.Format("The Lantedor Portal will not be started: the PlateReader executable has version {0} which does not support the Lantedor Portal.", info.FileVersion));  // Not localized
                return true;
            }

            //same major version, same minor : means that the PlateRacer has exe has been compiled in the V11.1. On the root V11 branch, versions are like 11, 12, 13, .. So 2 digits for minor version.
            //The 11 release has been branched into the 11.1, versionsare like 11.1, 11.2, ... 1 digit for minor version. on the v11.1, version will be like 11, 12, ... 2 digits for minor version. 
            // it should not be managed here, but I manage it anyway: if a minor is greater than '1', it must be a major, so don't skip the service start.
            bool skipPortalStart = info.FileMinorPart > Constants.LastSharpOsWithPortal.Minor;
            var message = skipPortalStart ? string.Format("The Lantedor Portal will not be started: the PlateReader executable has version {0} which does not support the Lantedor Portal.", info.FileVersion) : string.Format("The Lantedor Portal will be started: the PlateReader executable has version {0} which supports the Lantedor Portal.", info.FileVersion);   // Not localized
            Logger.Instance.WriteInfo(TraceSourceType.LogicalMessages, message);
            return skipPortalStart;
        }

        /// <summary>
        /// Stop the specified application - which is not a service.
        /// </summary>
        private static Result StopApplication(Application application)
        {
            if (application.ProcessId > 0)
            {
                try
                {
                    var process = Process.GetProcessById(application.ProcessId);
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
                catch (ArgumentException)
                {
                    //Nevermind
                }
            }

            return new Result { ResultState = Result.State.Success };
        }

        /// <summary>
        /// Send a ping message to the manager/provider in order to tell them we are still alive.
        /// </summary>
        private void SendPing()
        {
            m_progressReport.Ping();
        }

        private void StartPingTimer()
        {
            if (m_pingTimer != null)
            {
                m_pingTimer.Change(PingInterval, PingInterval);
            }
        }

        /// <summary>
        /// Start the specified application (which is a service) and wait its greetings.
        /// </summary>
        private Result StartService(Application application)
        {
            try
            {
                m_progressReport.ReportServiceStart(application.CommandLine, null, ServiceStartTimeout);

                //App that is not running as service..
                if (!application.RunAsService)
                {
                    m_progressReport.ReportServiceStart(application.CommandLine, true, ServiceStartTimeout);
                    return Result.BuildSuccess();
                }

                Logger.Instance.WriteInfo(TraceSourceType.LogicalMessages, String.Format("Starting service {0}.", application.CommandLine));
                var service = new ServiceController
                {
                    ServiceName = application.CommandLine
                };

                if (service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                    try
                    {
                        service.WaitForStatus(ServiceControllerStatus.Running, ServiceStartTimeout);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.WriteError(TraceSourceType.LogicalMessages, String.Format("Error while waiting for running status of service: {0}", ex.Message));  // Not localized
                    }

                    //This is an unlikely case because the service has started above. But the implementation of the WaitForStatus method states
                    //a distinct control flow in case of timeout.
                    if (service.Status != ServiceControllerStatus.Running)
                    {
                        Logger.Instance.WriteError(TraceSourceType.LogicalMessages, String.Format("Service '{0}' is running after {1} sec.", service.ServiceName, m_greetingsTimeout.TotalSeconds));   // Not localized
                        m_progressReport.ReportServiceStart(application.CommandLine, false, ServiceStartTimeout);
                        return new Result { ResultState = Result.State.Error, Failure = Failure.ErrorWhileStarting };
                    }
                }

                m_progressReport.ReportServiceStart(application.CommandLine, true, ServiceStartTimeout);

                //If application is actually a service dependency fake application, we stop here.
                if (IsServiceDependency(application))
                {
                    return Result.BuildSuccess();
                }

                Logger.Instance.WriteInfo(TraceSourceType.LogicalMessages, String.Format("Service {0} has started. Waiting up to {1} seconds for the greetings...", application.CommandLine, m_greetingsTimeout.TotalSeconds));  // Not localized
                m_progressReport.ReportWaitForGreetings(application.CommandLine, null, m_greetingsTimeout);
                if (!m_greetingsReceivedEvent.WaitOne(m_greetingsTimeout))
                {
                    Logger.Instance.WriteError(String.Format("Service {0} has not received its greetings after {1} sec.", application.CommandLine, m_greetingsTimeout.TotalSeconds));  // Not localized
                    m_progressReport.ReportWaitForGreetings(application.CommandLine, false, m_greetingsTimeout);
                    return new Result { ResultState = Result.State.Error, Failure = Failure.GreetingsNotReceived };
                }

                Logger.Instance.WriteInfo(TraceSourceType.LogicalMessages, String.Format("Service {0} is started and greetings have been received.", application.CommandLine));  // Not localized
                m_progressReport.ReportWaitForGreetings(application.CommandLine, true, m_greetingsTimeout);

                return Result.BuildSuccess();
            }
            catch (Exception ex)
            {
                m_progressReport.ReportServiceStart(application.CommandLine, false, ServiceStartTimeout);
                Logger.Instance.WriteError(TraceSourceType.LogicalMessages, String.Format("An error occurred while trying to start service {0}: {1}.", application.CommandLine, ex.Message));  // Not localized
                m_progressReport.ReportWaitForGreetings(application.CommandLine, false, m_greetingsTimeout);
                return new Result { ResultState = Result.State.Error, Failure = Failure.ErrorWhileStarting };
            }
        }

        /// <summary>
        /// Start the specified application - a service, any service dependencies, and wait for their greetings.
        /// </summary>
        private Result StartServiceAndDependencies(Application mainApplication, Manifest manifest)
        {
            StartPingTimer();

            Result result = Result.BuildSuccess();
            try
            {
                var application2Start = mainApplication.BuildServicesDependencies(manifest).AsEnumerable().Reverse().ToList();
                foreach (var app in application2Start)
                {
                    Logger.Instance.WriteInfo(string.Format("Starting application {0} {1} - {2}", app.CommandLine, manifest.Metadata.ApplicationType, manifest.Metadata.ApplicationVersion));
                    if (mainApplication.Type == ApplicationType.SharpOS && app.CommandLine.Contains("LantedorPortal") && SkipLantedorPortal(mainApplication))
                    {
                        Logger.Instance.WriteInfo("Starting with SharpOS 11.1, the Portal is integrated with the PlateReader so there is no need to try starting the service.");
                    }
                    else
                    {
                        //The service are started one after the other to avoid concurrent issues. We could have launch them a the same time and wait for their response in a loop.
                        result = StartService(app);
                        if (!result.Succeeded)
                        {
                            return result;
                        }
                    }
                }
            }
            finally
            {
                StopPingTimer();
            }

            return result;
        }

        private void StopPingTimer()
        {
            if (m_pingTimer != null)
            {
                m_pingTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Stop the specified application which is a service
        /// </summary>
        private Result StopService(Application application)
        {
            try
            {
                Logger.Instance.WriteInfo(string.Format("Stopping service {0}.", application.CommandLine));
                m_progressReport.ReportServiceStop(application.CommandLine, null, ServiceStopTimeout);
                var service = new ServiceController
                {
                    ServiceName = application.CommandLine
                };

                //Already stopped: nothing to do
                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    m_progressReport.ReportServiceStop(application.CommandLine, true, ServiceStopTimeout);
                    return Result.BuildSuccess();
                }

                //Sometimes, we cannot get the process id here since the service is already stopped.
                uint processId = application.GetProcessId();
                try
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, ServiceStopTimeout);
                    Logger.Instance.WriteInfo(string.Format("Service {0} is {1}. Waiting for process #{2} to be stopped.", application.CommandLine, service.Status, processId));
                    service.Refresh();
                    if (service.Status == ServiceControllerStatus.Stopped && MakeSureProcessIsKilled(processId, m_applicationExitTimeout))
                    {
                        m_progressReport.ReportServiceStop(application.CommandLine, true, ServiceStopTimeout);
                        return Result.BuildSuccess();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.WriteError(string.Format("Unable to stop the {0} properly after {1} sec: {2}.{3}Service will be restarted once it has been killed.", application.Type, ServiceStopTimeout.TotalSeconds, ex.Message, Environment.NewLine));
                    //we probably end up here because the service was not able to be stopper after the touted delay.
                    //But we don't know the state of the process. So we kill it.
                    MakeSureProcessIsKilled(processId, m_applicationExitTimeout);

                    // Also, we must ensure the service is started or we will end with a service stopped.
                    try
                    {
                        service.Start();
                    }
                    catch (Exception exServiceManagerCanceled)
                    {
                        Logger.Instance.WriteError(string.Format("Unable to restart the {0}: {1}", application.Type, exServiceManagerCanceled.Message));
                    }
                }

                m_progressReport.ReportServiceStop(application.CommandLine, false, ServiceStopTimeout);
                return new Result { ResultState = Result.State.Error, Failure = Failure.ErrorWhileServiceStopping };
            }
            catch (InvalidOperationException)
            {
                //We just ignore these dependency services if they are not installed.
                //This is not an error for the customer and we report false error in the log which troubles our staff.
                if (application is UnsupportedApplication)
                {
                    m_progressReport.ReportServiceStop(application.CommandLine, true, ServiceStopTimeout);
                    return Result.BuildSuccess();
                }

                //We got this exception for a supported application - probably an RCM file which is a service that needs to be managed.
                throw;
            }
        }

        /// <summary>
        /// Stop the specified application - a service and any service dependencies - and wait until their stopping.
        /// </summary>
        private Result StopServiceAndDependencies(Application mainApplication, Manifest manifest)
        {
            StartPingTimer();

            Result result = Result.BuildSuccess();
            try
            {
                var services2Stop = mainApplication.BuildServicesDependencies(manifest).ToList();
                foreach (var service in services2Stop)
                {
                    result = StopService(service);
                    if (!result.Succeeded)
                    {
                        return result;
                    }
                }
            }
            finally
            {
                StopPingTimer();
            }

            return result;
        }
        #endregion
    }
}
