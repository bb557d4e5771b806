/*
 * Starts or stops a Windows service through the service manager and waits (30 s at most) for it to
 * get there. A service that is not installed throws InvalidOperationException.
 */
using System;
using System.ServiceProcess;

namespace Lantedor.Sharp.Firmware.Helpers
{
    internal static class ServiceHelper
    {
        private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);

        public static void SetRunningStatus(ILogStream logStream, string serviceName, bool wantRunning)
        {
            var wanted = wantRunning ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            using (var service = new ServiceController(serviceName))
            {
                if (service.Status == wanted)
                {
                    return;
                }

                Log(logStream, string.Format("{0} {1}", wantRunning ? "Starting" : "Stopping", serviceName));
                if (wantRunning)
                {
                    service.Start();
                }
                else
                {
                    service.Stop();
                }

                service.WaitForStatus(wanted, ServiceTimeout);
                Log(logStream, string.Format("{0} is now {1}", serviceName, wantRunning ? "running" : "stopped"));
            }
        }

        private static void Log(ILogStream logStream, string message)
        {
            if (logStream != null)
            {
                logStream.WriteLine(message);
            }
            else
            {
                Console.WriteLine(message);
            }
        }
    }
}
