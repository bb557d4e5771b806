/*
 * Decides whether the process should run as a Windows service. It returns false under a debugger;
 * otherwise it returns true when an installed service's name equals or contains the given
 * service's name.
 */
using System.Diagnostics;
using System.ServiceProcess;

namespace Lantedor.Utils
{
    public static class ServiceUtil
    {
        public static bool StartAsService(ServiceBase service)
        {
            if (Debugger.IsAttached)
                return false;

            ServiceController[] ServicesToRun = ServiceController.GetServices();

            foreach (ServiceController sController in ServicesToRun)
            {
                // Contains is case-sensitive and also matches longer names, so "Svc" matches
                // "MySvcHost".
                if (sController.ServiceName == service.ServiceName || sController.ServiceName.Contains(service.ServiceName))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
