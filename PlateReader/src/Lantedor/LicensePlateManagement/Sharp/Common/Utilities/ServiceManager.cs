/*
 * Reports the state of named operating-system services and starts or stops one service by name,
 * logging every step under a fixed source name. GetServiceStatus builds a ServiceController for
 * each name and turns its state into the application's own ServiceStatus through
 * ServiceStatusConverter. StartService and StopService each open one controller and wait out any
 * pending state that would block the request. They then issue the command only when the service is
 * not already in the target state, and wait at most 60 seconds for it. Neither start nor stop
 * throws: every failure ends as a logged warning, so callers learn the outcome only from the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using Lantedor.LicensePlateManagement.Logger;
using ServiceStatus = Lantedor.LicensePlateManagement.Sharp.Common.Entities.ServiceStatus;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities
{
    /// <summary>
    /// Small helper for the windows services manager
    /// </summary>
    public class ServiceManager
    {
        /// <summary>
        /// Source tag passed to every log call in this class.
        /// </summary>
        private const string SourceName = "ServiceManager";

        private string m_sourcename = SourceName;

        /// <summary>
        /// construct the Service Manager with a  custom logger name
        /// </summary>
        /// <param name="loggerName"></param>
        public ServiceManager(string loggerName = SourceName)
        {
            m_sourcename = loggerName;
        }


        /// <summary>
        /// Gets the information on a list of Windows services
        /// </summary>
        /// <param name="serviceNames">list(IEnumerable( of Windows services</param>
        /// <returns>information on the Windows services</returns>
        public IEnumerable<ServiceData> GetServiceStatus(IEnumerable<string> serviceNames)
        {
            // A null list yields an empty sequence instead of throwing. Because the method is an
            // iterator, this check and every service lookup run only as the caller enumerates the
            // result.
            if (serviceNames == null)
            {
                yield break;
            }
            foreach (var serviceName in serviceNames)
            {
                System.ServiceProcess.ServiceController serviceController;
                Sharp.Common.Entities.ServiceStatus status;
                string displayName;
                bool notInstalled = false;

                try
                {
                    // Status (read inside the converter) and DisplayName are both read in this
                    // block, so an exception from either falls through to the handlers below.
                    serviceController = new System.ServiceProcess.ServiceController(serviceName);
                    status = ServiceStatusConverter(serviceController);
                    displayName = serviceController.DisplayName;
                }
                catch (ArgumentException)
                {
                    // A null controller makes the check further down skip this name, so it
                    // produces no entry in the result. ArgumentOutOfRangeException from the
                    // converter derives from ArgumentException, so an unmapped status also lands
                    // here.
                    serviceController = null;
                    displayName = serviceName;
                    status = Sharp.Common.Entities.ServiceStatus.NotInstalled;
                }
                catch (InvalidOperationException)
                {
                    //this exception does not appear to be documented, but is nevertheless thrown if the service is not installed in LIN 12 with the requsted service name
                    serviceController = null;
                    notInstalled = true;
                    displayName = serviceName;
                    status = Sharp.Common.Entities.ServiceStatus.NotInstalled;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged at debug level only.
                    Log.LogDebug(SourceName, "Could not retrieve service status.", ex);
                    // break ends the whole enumeration, so names after the failing one are never
                    // looked up or returned.
                    break;
                }

                // Names whose lookups finished without an exception yield an entry, as do names
                // found not installed. Such an entry can still carry NotFound, because the converter
                // itself turns InvalidOperationException into that status.
                if (serviceController != null || notInstalled)
                {
                    yield return new ServiceData()
                    {
                        DisplayName = displayName,
                        ServiceName = serviceName,
                        ServiceStatus = status
                    };
                }
                serviceController?.Dispose();
            }
        }

        /// <summary>
        /// Start the service passed as parameter
        /// </summary>
        /// <param name="serviceName">name of the name to start</param>
        public void StartService(string serviceName)
        {
            // A null name is ignored silently, without logging.
            if (serviceName == null)
            {
                return;
            }

            try
            {
                Log.LogDebug(SourceName, $"Received a request to start service '{serviceName}'.");
                // The controller is disposed when the using block ends, including on the early
                // return and when an exception escapes to the catch below.
                using (var service = new System.ServiceProcess.ServiceController(serviceName))
                {
                    // The first Status read fetches the current state. The controller keeps that
                    // value until Refresh is called, which is why every later check is preceded by
                    // Refresh.
                    if (service.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                    {
                        Log.LogDebug(SourceName, $"Service '{serviceName}' was already running.");
                        return;
                    }

                    if (service.Status == System.ServiceProcess.ServiceControllerStatus.PausePending)
                    {
                        //We cannot start a service that has PausePending status
                        //https://stackoverflow.com/questions/5684271/why-does-windows-wait-for-status-paused-from-started-pending-to-fail-at-random
                        Log.LogDebug(SourceName, $"Waiting for service '{serviceName}' to pause.");
                        // WaitForStatus without a timeout blocks the calling thread until the
                        // state is reached, however long that takes.
                        service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Paused);
                    }

                    service.Refresh();
                    if (service.Status == System.ServiceProcess.ServiceControllerStatus.StopPending)
                    {
                        //We cannot start a service that has StopPending status
                        //https://stackoverflow.com/questions/5684271/why-does-windows-wait-for-status-paused-from-started-pending-to-fail-at-random
                        Log.LogDebug(SourceName, $"Waiting for service '{serviceName}' to stop.");
                        service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped);
                    }

                    service.Refresh();
                    if (service.Status == System.ServiceProcess.ServiceControllerStatus.ContinuePending)
                    {
                        //We cannot start a service that has ContinuePending status
                        //https://stackoverflow.com/questions/5684271/why-does-windows-wait-for-status-paused-from-started-pending-to-fail-at-random
                        Log.LogDebug(SourceName, $"Waiting for service '{serviceName}' to resume.");
                        service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running);
                    }

                    service.Refresh();
                    if (service.Status == System.ServiceProcess.ServiceControllerStatus.StartPending)
                    {
                        //We cannot start a service that has StartPending status
                        //https://stackoverflow.com/questions/5684271/why-does-windows-wait-for-status-paused-from-started-pending-to-fail-at-random
                        Log.LogDebug(SourceName, $"Waiting for service '{serviceName}' to start.");
                        service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                    }

                    service.Refresh();
                    // Example: a service found in StopPending fails the first two checks, is
                    // waited on until Stopped, and then fails the ContinuePending and StartPending
                    // checks. It is not Running, so it gets Start() and the 60-second wait. After
                    // StartPending or ContinuePending the service is already Running, so Start is
                    // skipped and the wait below returns at once.
                    if (service.Status != System.ServiceProcess.ServiceControllerStatus.Running)
                    {
                        Log.LogDebug(SourceName, $"Starting service '{serviceName}' and waiting for it to be started.");
                        if (service.Status == System.ServiceProcess.ServiceControllerStatus.Paused)
                            service.Continue();
                        else
                            service.Start();
                    }

                    // The same timeout value feeds the wait and the warning text.
                    var timeout = TimeSpan.FromSeconds(60);
                    service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, timeout);

                    // Refresh so the result message reflects the state after the wait rather than
                    // the value cached before it.
                    service.Refresh();
                    if (service.Status != System.ServiceProcess.ServiceControllerStatus.Running)
                    {
                        Log.LogWarning(SourceName, $"Could not start service '{serviceName}' within {(int)timeout.TotalSeconds} seconds (status = {service.Status}).");
                    }
                    else
                    {
                        Log.LogInformation(SourceName, $"Successfully started service '{serviceName}'.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception is logged as a warning and swallowed: a bad name, a command the
                // current state does not allow, or a failed wait. The caller gets no failure
                // signal.
                Log.LogWarning(SourceName, $"Failed to start service '{serviceName}'.", ex);
            }
        }

        /// <summary>
        /// Stops the service passed as parameter
        /// </summary>
        /// <param name="serviceName">name of the service to stop</param>
        public void StopService(string serviceName)
        {
            // As in StartService, a null name returns without logging.
            if (serviceName == null)
            {
                return;
            }

            try
            {
                Log.LogDebug(SourceName, $"Received a request to stop service '{serviceName}'.");
                using (var service = new System.ServiceProcess.ServiceController(serviceName))
                {
                    // Same cached-Status pattern as StartService: the first read fetches the state
                    // and each later check is preceded by Refresh.
                    if (service.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
                    {
                        Log.LogDebug(SourceName, $"Service '{serviceName}' was already stopped.");
                        return;
                    }

                    // Pending states are waited out in the order start, continue, stop, pause. The
                    // first two end in Running, a state Stop can act on.
                    if (service.Status == System.ServiceProcess.ServiceControllerStatus.StartPending)
                    {
                        //We cannot stop a service that has StartPending status
                        //https://stackoverflow.com/questions/5684271/why-does-windows-wait-for-status-paused-from-started-pending-to-fail-at-random
                        Log.LogDebug(SourceName, $"Waiting for service '{serviceName}' to start.");
                        service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                    }

                    service.Refresh();
                    if (service.Status == System.ServiceProcess.ServiceControllerStatus.ContinuePending)
                    {
                        //We cannot stop a service that has ContinuePending status
                        //https://stackoverflow.com/questions/5684271/why-does-windows-wait-for-status-paused-from-started-pending-to-fail-at-random
                        Log.LogDebug(SourceName, $"Waiting for service '{serviceName}' to resume.");
                        service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running);
                    }

                    service.Refresh();
                    if (service.Status == System.ServiceProcess.ServiceControllerStatus.StopPending)
                    {
                        //We cannot stop a service that has StopPending status
                        //https://stackoverflow.com/questions/5684271/why-does-windows-wait-for-status-paused-from-started-pending-to-fail-at-random
                        Log.LogDebug(SourceName, $"Waiting for service '{serviceName}' to stop.");
                        service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped);
                    }

                    service.Refresh();
                    if (service.Status == System.ServiceProcess.ServiceControllerStatus.PausePending)
                    {
                        //We cannot stop a service that has PausePending status
                        //https://stackoverflow.com/questions/5684271/why-does-windows-wait-for-status-paused-from-started-pending-to-fail-at-random
                        Log.LogDebug(SourceName, $"Waiting for service '{serviceName}' to pause.");
                        // A service that ends up Paused is not Stopped, so Stop() below is still
                        // issued for it.
                        service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Paused);
                    }

                    service.Refresh();
                    // Example: a service found in StartPending is waited on until Running and
                    // fails the next three checks. It is not Stopped, so Stop() is called and the
                    // method waits up to 60 seconds for Stopped.
                    if (service.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                    {
                        Log.LogDebug(SourceName, $"Stopping service '{serviceName}' and waiting for it to be stopped.");
                        service.Stop();
                    }

                    var timeout = TimeSpan.FromSeconds(60);
                    // Bounded to 60 seconds like the start path. The refreshed status below picks
                    // between the warning and the success message.
                    service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, timeout);

                    service.Refresh();
                    if (service.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                    {
                        Log.LogWarning(SourceName, $"Could not stop service '{serviceName}' within {(int)timeout.TotalSeconds} seconds (status = {service.Status}).");
                    }
                    else
                    {
                        Log.LogInformation(SourceName, $"Successfully stopped service '{serviceName}'.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed; nothing is rethrown to the caller.
                Log.LogWarning(SourceName, $"Failed to stop service '{serviceName}'.", ex);
            }
        }

        /// <summary>
        /// Maps the library's service status one to one onto the same-named ServiceStatus value.
        /// Reading Status is the step that can fail when the service is not installed.
        /// </summary>
        internal static ServiceStatus ServiceStatusConverter(System.ServiceProcess.ServiceController serviceController)
        {
            try
            {
                switch (serviceController.Status)
                {
                    case System.ServiceProcess.ServiceControllerStatus.ContinuePending:
                        return ServiceStatus.ContinuePending;
                    case System.ServiceProcess.ServiceControllerStatus.Paused:
                        return ServiceStatus.Paused;
                    case System.ServiceProcess.ServiceControllerStatus.PausePending:
                        return ServiceStatus.PausePending;
                    case System.ServiceProcess.ServiceControllerStatus.Running:
                        return ServiceStatus.Running;
                    case System.ServiceProcess.ServiceControllerStatus.StartPending:
                        return ServiceStatus.StartPending;
                    case System.ServiceProcess.ServiceControllerStatus.Stopped:
                        return ServiceStatus.Stopped;
                    case System.ServiceProcess.ServiceControllerStatus.StopPending:
                        return ServiceStatus.StopPending;
                    default:
                        // An unmapped value raises ArgumentOutOfRangeException, which this method
                        // does not catch, so it reaches the caller.
                        throw new ArgumentOutOfRangeException();
                }
            }
            //send a InvalidOperationException in case the service is not present on the machine/does not be found
            catch (InvalidOperationException)
            {
                // Only InvalidOperationException is turned into a value; any other exception from
                // reading Status passes to the caller.
                return ServiceStatus.NotInstalled;
            }
        }
    }
}
