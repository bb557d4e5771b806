/*
 * Stand-in for the plate reader application of a fixed Sharp, for running the updater service on
 * this machine (it is what the service manager stand-in starts as the plate reader service):
 *   mono HostApplication.exe <installation path> <version> <service name> <provider port>
 * It greets the updater service (127.0.0.1:8666) with a plate reader application of that version,
 * installed in that folder, run as that service, whose security center (update provider) is at
 * 127.0.0.1:<provider port>, then stays running until it is killed.
 */
using System;
using System.Net;
using System.Threading;
using Lantedor.Updater.Shared.Communication;
using Lantedor.Updater.Shared.Communication.DataContracts;

namespace HostApplication
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var application = new PlateReaderSecurityCenterApplication
            {
                InstallationPath = args[0],
                Version = args[1],
                CommandLine = args[2],
                RunAsService = true,
                SecurityCenterEndPoint = new IPEndPoint(IPAddress.Loopback, int.Parse(args[3]))
            };

            using (var client = new UpdaterServiceClient(application))
            {
                client.Start();
                Console.WriteLine("GREETED " + application.CommandLine + " " + application.Version);
                new ManualResetEvent(false).WaitOne();
            }
        }
    }
}
