using System;
using System.IO;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.Logger.Internals;
using Xunit;
using LoggerService = Lantedor.LicensePlateManagement.Logger.Logger;

namespace Logger.Tests
{
    /// <summary>The logger service as Program builds it, in this process, over a temporary log directory.
    /// Started once for the tests that share it: each restart on the same ports raced the sockets of the last one.</summary>
    [CollectionDefinition("Logger service")]
    public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    public sealed class ServiceFixture : IDisposable
    {
        public const string Uri = "net.tcp://localhost:18808/CompactLogger";

        public ServiceFixture()
        {
            LogDir = Path.Combine(Path.GetTempPath(), "LoggerTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(LogDir);
            Logger = new LoggerService(LogDir);
            Program.Logger = Logger;
            Service = new Service(Logger);
            Service.StartServiceAsync().Wait();
            Client = new LogClient(Uri, Constants.UdpLoggerListeningPort);
        }

        public string LogDir { get; }
        public LoggerService Logger { get; }
        public Service Service { get; }
        public LogClient Client { get; }

        public void Dispose()
        {
            // The Logger is left open as Program leaves it: a datagram still in its receive callback is stored.
            Service.StopService();
        }
    }
}
