/*
 * Runs Server as a Windows service, and ServiceBase.Run blocks while it dispatches service control
 * requests until the service stops.
 */
using System.ServiceProcess;

namespace Lantedor.Sharp.Hal
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            { 
                new Server() 
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
