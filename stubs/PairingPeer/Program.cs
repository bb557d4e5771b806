/*
 * Stand-in for the updater service at the other end of a pairing, for running the updater service
 * on this machine with a mobile Sharp or a Patroller host:
 *   mono PairingPeer.exe mobilesharp <pairing port> <name>
 *     The updater service of a mobile Sharp, as a Patroller's updater sees it: it hosts the pairing
 *     discovery service (IPairingClient, net.tcp://127.0.0.1:<pairing port>/PairingDiscovery). When
 *     a Patroller initiates the pairing, it connects to the end point it was given and identifies
 *     itself (HostNotificationMessage with the pairing token); it prints "PAIRING <end point>",
 *     "IDENTIFIED <name>", then "RECEIVED <message type>" for each message. It has installed no
 *     hotfix, so it answers a rollback request with RollbackNotPossible.
 *   mono PairingPeer.exe patroller <listen port> <pairing port> <package folder> <application type> <version> <package name> <Hotfix|Release>
 *     The updater service of a Patroller, as a mobile Sharp's updater sees it: it listens on
 *     <listen port> and initiates the pairing with the mobile Sharp's discovery service (at this
 *     machine's first IPv4 address that is not loopback, where that updater opens it; retried each
 *     second). Once the mobile Sharp has identified itself ("HOST <type> <token>"), it asks for an
 *     inventory of the package folder's files against the Sharp's application ("INVENTORY
 *     <succeeded> <failure> <outdated count>"), then a synchronization, serving the files the Sharp
 *     asks for in chunks ("FILE <name> from <position>", "SYNC <succeeded> <failure>"), then the
 *     update of the Sharp's application with that package ("UPDATE <succeeded> <failure>").
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Communication.Services;
using Lantedor.Updater.Shared.Entities;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Messaging.Service;
using Lantedor.Updater.Shared.Net;

namespace PairingPeer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length >= 3 && args[0] == "mobilesharp")
            {
                var peer = new MobileSharpPeer(int.Parse(args[1]), args[2]);
                var host = new ServiceHost(peer, new Uri(string.Format("net.tcp://127.0.0.1:{0}/PairingDiscovery", args[1])));
                host.AddServiceEndpoint(typeof(IPairingClient), new NetTcpBinding(SecurityMode.None), string.Empty);
                host.Open();
                Console.WriteLine("LISTENING " + host.BaseAddresses[0]);
                new ManualResetEvent(false).WaitOne();
                return 0;
            }

            if (args.Length >= 8 && args[0] == "patroller")
            {
                RunPatroller(uint.Parse(args[1]), uint.Parse(args[2]), Path.GetFullPath(args[3]).TrimEnd('/'), args[4], args[5], args[6], args[7]);
                return 0;
            }

            Console.Error.WriteLine("usage: PairingPeer.exe mobilesharp <pairing port> <name> | patroller <listen port> <pairing port> <package folder> <application type> <version> <package name> <Hotfix|Release>");
            return 1;
        }

        private static void RunPatroller(uint listenPort, uint pairingPort, string packageFolder, string applicationType, string version, string packageName, string updateType)
        {
            var metadata = new ManifestMetadata
            {
                ApplicationType = (ApplicationType)Enum.Parse(typeof(ApplicationType), applicationType),
                ApplicationVersion = version,
                PackageName = packageName,
                UpdateType = (UpdateType)Enum.Parse(typeof(UpdateType), updateType)
            };
            var manifest = new Manifest(metadata, Directory.GetFiles(packageFolder, "*", SearchOption.AllDirectories).Select(f => new UpdateFile(metadata, new FileInfo(f), packageFolder)).ToList());
            var token = Guid.NewGuid();
            var identified = new ManualResetEvent(false);
            MobileSharpHost sharp = null;

            using (var server = new ServerTransceiver<IUpdaterMessage>(IPAddress.Any, listenPort))
            {
                server.MessageReceived += (sender, e) =>
                {
                    var hostNotification = e.Message as HostNotificationMessage;
                    if (hostNotification != null && hostNotification.MobileSharpHost != null && hostNotification.MobileSharpHost.PairingToken == token)
                    {
                        sharp = hostNotification.MobileSharpHost;
                        // As a Patroller does on identification: the camera orientation it has configured for this Sharp.
                        sharp.CameraOrientations = new CameraOrientationAssociations { CameraOrientations = new[] { new CameraOrientationAssociation(Orientation.FrontLeft) } };
                        if (!identified.WaitOne(0))
                        {
                            Console.WriteLine("HOST " + sharp.Type + " " + token);
                            identified.Set();
                            server.SendMessage(new[] { e.Endpoint }, new InventoryRequest { Manifest = manifest, Id = Guid.NewGuid(), Timestamp = DateTime.UtcNow });
                        }
                        return;
                    }

                    var inventory = e.Message as InventoryResponse;
                    if (inventory != null)
                    {
                        Console.WriteLine("INVENTORY " + inventory.Succeeded + " " + inventory.Failure + " " + (inventory.Files == null ? 0 : inventory.Files.OutdatedCount));
                        server.SendMessage(new[] { e.Endpoint }, new SynchronizationRequest { Manifest = manifest, Id = Guid.NewGuid(), Timestamp = DateTime.UtcNow });
                        return;
                    }

                    var fileRequest = e.Message as FileRequest;
                    if (fileRequest != null)
                    {
                        Console.WriteLine("FILE " + fileRequest.UpdateFile.RelativeFilePath + " from " + fileRequest.CurrentPosition);
                        using (var stream = File.OpenRead(Path.Combine(packageFolder, fileRequest.UpdateFile.RelativeFilePath.Replace('\\', '/'))))
                        {
                            stream.Position = fileRequest.CurrentPosition;
                            var data = new byte[64 * 1024];
                            var length = stream.Read(data, 0, data.Length);
                            server.SendMessage(new[] { e.Endpoint }, new FileResponse { Data = data, Length = length, NewPosition = stream.Position, Last = stream.Position >= stream.Length, RequestId = fileRequest.Id, Id = Guid.NewGuid(), Timestamp = DateTime.UtcNow });
                        }
                        return;
                    }

                    var synchronization = e.Message as SynchronizationResponse;
                    if (synchronization != null)
                    {
                        Console.WriteLine("SYNC " + synchronization.Succeeded + " " + synchronization.Failure);
                        if (synchronization.Succeeded)
                        {
                            var target = new TargetContext { Host = sharp, ApplicationType = metadata.ApplicationType, Manifest = manifest };
                            server.SendMessage(new[] { e.Endpoint }, new UpdateRequest { Context = target, Id = Guid.NewGuid(), Timestamp = DateTime.UtcNow });
                        }
                        return;
                    }

                    var update = e.Message as UpdateResponse;
                    if (update != null)
                    {
                        Console.WriteLine("UPDATE " + update.Succeeded + " " + update.Failure);
                    }
                };
                server.Connect();

                var address = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
                var factory = new ChannelFactory<IPairingClient>(new NetTcpBinding(SecurityMode.None), new EndpointAddress(string.Format("net.tcp://{0}:{1}/PairingDiscovery", address, pairingPort)));
                while (!identified.WaitOne(1000))
                {
                    var channel = factory.CreateChannel();
                    try
                    {
                        channel.OnPairingInitiated(new IPEndPoint(IPAddress.Parse("127.0.0.1"), (int)listenPort), token);
                        ((ICommunicationObject)channel).Close();
                        Console.WriteLine("INITIATED " + factory.Endpoint.Address.Uri);
                        // Initiated once: a second initiation would drop the link the updater has just opened.
                        break;
                    }
                    catch (Exception e)
                    {
                        ((ICommunicationObject)channel).Abort();
                        Console.WriteLine("RETRY " + e.Message);
                    }
                }

                new ManualResetEvent(false).WaitOne();
            }
        }

        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        private sealed class MobileSharpPeer : IPairingClient
        {
            private readonly int m_pairingPort;
            private readonly string m_name;
            private ClientTransceiver<IUpdaterMessage> m_transceiver;

            public MobileSharpPeer(int pairingPort, string name)
            {
                m_pairingPort = pairingPort;
                m_name = name;
            }

            public void OnPairingInitiated(IPEndPoint patrollerEndPoint, Guid pairingToken)
            {
                Console.WriteLine("PAIRING " + patrollerEndPoint);
                var host = new MobileSharpHost
                {
                    Name = m_name,
                    SerialNumber = m_name,
                    IpAddress = IPAddress.Loopback,
                    PairingPort = m_pairingPort,
                    PairingToken = pairingToken,
                    LastKnownPatrollerEndPoint = patrollerEndPoint
                };
                host.AddApplication(new PlateReaderApplication { Version = "1.0.0", InstallationPath = AppDomain.CurrentDomain.BaseDirectory });

                if (m_transceiver != null)
                {
                    m_transceiver.Dispose();
                }
                m_transceiver = new ClientTransceiver<IUpdaterMessage> { IpEndPoint = patrollerEndPoint };
                m_transceiver.MessagesReceived += (sender, e) =>
                {
                    foreach (var message in e.Messages)
                    {
                        Console.WriteLine("RECEIVED " + message.GetType().Name);
                        var rollback = message as RollbackRequest;
                        if (rollback != null)
                        {
                            // This Sharp has installed no hotfix: there is nothing to roll back. Its host
                            // information goes first, as after any rollback.
                            m_transceiver.Send(new HostNotificationMessage(host) { Id = Guid.NewGuid(), Timestamp = DateTime.UtcNow });
                            m_transceiver.Send(new RollbackResponse { RequestId = rollback.Id, Succeeded = false, Failure = Failure.RollbackNotPossible, Id = Guid.NewGuid(), Timestamp = DateTime.UtcNow });
                        }
                    }
                };
                m_transceiver.Connected += (sender, e) =>
                {
                    m_transceiver.Send(new HostNotificationMessage(host) { Id = Guid.NewGuid(), Timestamp = DateTime.UtcNow });
                    Console.WriteLine("IDENTIFIED " + m_name);
                };
                m_transceiver.ConnectAsync();
            }
        }
    }
}
