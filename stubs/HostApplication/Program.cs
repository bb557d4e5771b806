/*
 * Stand-in for the application that greets the updater service, for running it on this machine.
 * By default it is the plate reader of a fixed Sharp (what the service manager stand-in starts as
 * the plate reader service):
 *   mono HostApplication.exe <installation path> <version> <service name> <provider port>
 * It greets the updater service (127.0.0.1:8666) with a plate reader application of that version,
 * installed in that folder, run as that service, whose security center (update provider) is at
 * 127.0.0.1:<provider port>, then stays running until it is killed.
 * With a fifth argument it is another kind of application:
 *   patroller:<pairing port>[:rollback]  the in-vehicle Patroller application: it hosts its application
 *       service (IApplicationService, transport and port from this program's exe.config, as the
 *       updater reads them from its own) and greets as a Patroller whose mobile Sharp is at
 *       127.0.0.1:<pairing port>; it prints each notification the updater sends it:
 *       "HOSTS <mobile Sharp names>", "AVAILABLE <update type> <application type>", "RESULT <host>=<failure>...", "SHUTDOWN".
 *       With "rollback", once its mobile Sharp is paired it asks the updater to roll back that
 *       Sharp's plate reader ("ROLLBACK <n>"), as its user would.
 *   mobilesharp  the plate reader of a mobile Sharp (it is paired with a Patroller).
 *   sharpos  the plate reader of a fixed Sharp as it greets once paired with its security center
 *       (the Extensions project's UpdateAdapter): the Sharp's SharpOS application, installed in that folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Lantedor.Updater.Shared.Communication;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Communication.Services;
using Lantedor.Updater.Shared.Enumerations;

namespace HostApplication
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var kind = args.Length > 4 ? args[4] : string.Empty;
            var securityCenter = new IPEndPoint(IPAddress.Loopback, int.Parse(args[3]));
            Application application;
            ApplicationService applicationService = null;
            if (kind.StartsWith("patroller:", StringComparison.Ordinal))
            {
                var id = Guid.NewGuid();
                applicationService = new ApplicationService(id);
                var options = kind.Split(':');
                var rollbackAsked = false;
                applicationService.HostChanged += (sender, e) =>
                {
                    var sharps = applicationService.MobileSharps.ToList();
                    Console.WriteLine("HOSTS " + string.Join(" ", sharps.Select(h => h.Name)));
                    if (options.Length > 2 && options[2] == "rollback" && sharps.Count > 0 && !rollbackAsked)
                    {
                        // As the user would, once the mobile Sharp is there: roll back its plate reader.
                        rollbackAsked = true;
                        ThreadPool.QueueUserWorkItem(_ => applicationService.RollbackUpdate(sharps, ApplicationType.PlateReaderServer));
                        Console.WriteLine("ROLLBACK " + sharps.Count);
                    }
                };
                applicationService.NewUpdateAvailable += (sender, e) => Console.WriteLine("AVAILABLE " + (e.Update == null ? string.Empty : e.Update.Scope.UpdateType + " " + e.Update.Scope.ApplicationType));
                applicationService.UpdateCompleted += (sender, e) => Console.WriteLine("RESULT " + string.Join(" ", e.TargetContexts.Select(t => t.Host.Name + "=" + t.Result.Failure)));
                applicationService.ShutdownReceived += (sender, e) => Console.WriteLine("SHUTDOWN");
                applicationService.StartServer();
                var sharp = new MobileSharpHost
                {
                    IpAddress = IPAddress.Loopback,
                    PairingPort = int.Parse(options[1]),
                    CameraOrientations = new CameraOrientationAssociations { CameraOrientations = new[] { new CameraOrientationAssociation(Orientation.FrontLeft) } }
                };
                application = new PatrollerApplication { Id = id, SharpsAddresses = new List<MobileSharpHost> { sharp }, SecurityCenterEndPoint = securityCenter };
            }
            else if (kind == "sharpos")
            {
                application = new SharpOSApplication { SecurityCenterEndPoint = securityCenter };
            }
            else if (kind == "mobilesharp")
            {
                application = new PlateReaderApplication();
            }
            else
            {
                application = new PlateReaderSecurityCenterApplication { SecurityCenterEndPoint = securityCenter };
            }

            application.InstallationPath = args[0];
            application.Version = args[1];
            application.CommandLine = args[2];
            application.RunAsService = true;

            using (var client = new UpdaterServiceClient(application))
            {
                client.Start();
                Console.WriteLine("GREETED " + application.CommandLine + " " + application.Version);
                new ManualResetEvent(false).WaitOne();
            }
            GC.KeepAlive(applicationService);
        }
    }
}
