/*
 * Stand-in for the update provider (the security center side of the updater's messaging), for
 * running the updater service on this machine:
 *   mono UpdateProvider.exe <port> <package folder> <application type> <targeted version> <package name> <Hotfix|Release> [permission]
 * It listens on 127.0.0.1:<port>. To each connection, at its first subscription, it offers one update
 * scope: the files of the package folder, for the application type at the targeted version (with
 * "permission", one whose installation waits for the user's permission). It serves the files it is
 * asked for from the requested position, in chunks, and prints each status notification it
 * receives as a line "STATUS <host> <status> <failure>" on its standard output.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Messaging.Provider;
using Lantedor.Updater.Shared.Net;

namespace UpdateProvider
{
    internal static class Program
    {
        private const int ChunkSize = 64 * 1024;
        private static readonly System.Collections.Generic.HashSet<IEndpoint> s_offered = new System.Collections.Generic.HashSet<IEndpoint>();

        private static int Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.Error.WriteLine("usage: UpdateProvider.exe <port> <package folder> <application type> <targeted version> <package name> <Hotfix|Release>");
                return 1;
            }

            var port = uint.Parse(args[0]);
            var packageFolder = Path.GetFullPath(args[1]).TrimEnd('/');
            var metadata = new ManifestMetadata
            {
                ApplicationType = (ApplicationType)Enum.Parse(typeof(ApplicationType), args[2]),
                ApplicationVersion = args[3],
                PackageName = args[4],
                UpdateType = (UpdateType)Enum.Parse(typeof(UpdateType), args[5]),
                RequirePermission = args.Length > 6 && args[6] == "permission"
            };
            var files = Directory.GetFiles(packageFolder, "*", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(".part", StringComparison.Ordinal))
                .Select(f => new UpdateFile(metadata, new FileInfo(f), packageFolder))
                .ToList();
            var manifest = new Manifest(metadata, files);

            using (var server = new ServerTransceiver<IUpdaterMessage>(IPAddress.Loopback, port))
            {
                server.MessageReceived += (sender, e) => OnMessage(server, e.Endpoint, e.Message, manifest, packageFolder);
                server.Connect();
                Console.WriteLine("LISTENING " + server.IpEndPoint);
                new ManualResetEvent(false).WaitOne();
            }

            return 0;
        }

        private static void OnMessage(ServerTransceiver<IUpdaterMessage> server, IEndpoint endpoint, IUpdaterMessage message, Manifest manifest, string packageFolder)
        {
            var subscription = message as SubscribeProviderMessage;
            if (subscription != null)
            {
                Console.WriteLine("SUBSCRIBED " + subscription.Host);
                lock (s_offered)
                {
                    if (!s_offered.Add(endpoint))
                    {
                        return;
                    }
                }

                var notification = new UpdateNotificationMessage(new[] { new UpdateScope(manifest, subscription.Host) }) { Id = Guid.NewGuid(), Timestamp = DateTime.UtcNow };
                server.SendMessage(new[] { endpoint }, notification);
                return;
            }

            var fileRequest = message as UpdateFileRequest;
            if (fileRequest != null)
            {
                var path = Path.Combine(packageFolder, fileRequest.UpdateFile.RelativeFilePath.Replace('\\', '/'));
                Console.WriteLine("FILE " + fileRequest.UpdateFile.RelativeFilePath + " from " + fileRequest.CurrentPosition);
                using (var stream = File.OpenRead(path))
                {
                    stream.Position = fileRequest.CurrentPosition;
                    var buffer = new byte[ChunkSize];
                    int read;
                    do
                    {
                        read = stream.Read(buffer, 0, buffer.Length);
                        var last = stream.Position >= stream.Length;
                        var data = new byte[read];
                        Array.Copy(buffer, data, read);
                        server.SendMessage(new[] { endpoint }, new UpdateFileResponse(fileRequest.Id, data, last) { Id = Guid.NewGuid(), Timestamp = DateTime.UtcNow });
                        if (last)
                        {
                            break;
                        }
                    }
                    while (read > 0);
                }
                return;
            }

            var status = message as ProviderStatusNotification;
            if (status != null)
            {
                Console.WriteLine("STATUS " + status.Host + " " + status.Status + " " + status.Failure);
            }
        }
    }
}
