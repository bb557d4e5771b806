// Stand-in for a Security Center server: hosts its LpmService at http://<this machine>:<port>/LpmService53, then asks
// the plate reader at <unit url> (its IPlateReaderWcfService, e.g. http://127.0.0.1:8001/PlateReader) to connect
// to it and to send plate reads. Usage: SecurityCenterStandIn <unit url> <port> <folder for the reads>
using System;
using System.ServiceModel;
using Lantedor.LicensePlateManagement.PlateReader.Contracts.SecurityCenter.v201309;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects;

namespace SecurityCenterStandIn
{
    public static class Program
    {
        public const string ServiceName = "LpmService53";

        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: SecurityCenterStandIn <unit url> <port> <folder for the reads>");
                return 1;
            }

            var port = int.Parse(args[1]);
            var service = new LpmServiceStandIn(args[2]);
            service.ReadReceived += read => Console.WriteLine($"Read {read.PlateNumber} from {read.LprUnitSerialNumber} ({read.LprDeviceName})");
            using (var host = Host(service, port))
            {
                Console.WriteLine($"LpmService at {host.BaseAddresses[0]}");
                var connected = Subscribe(args[0], port, true);
                Console.WriteLine(connected ? "The unit accepted the connection." : "The unit refused the connection.");
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
                Subscribe(args[0], port, false);
            }

            return 0;
        }

        public static ServiceHost Host(LpmServiceStandIn service, int port)
        {
            var host = new ServiceHost(service, new Uri($"http://127.0.0.1:{port}/{ServiceName}"));
            host.AddServiceEndpoint(typeof(LpmService), new BasicHttpBinding(BasicHttpSecurityMode.None) { MaxReceivedMessageSize = int.MaxValue }, string.Empty);
            host.Open();
            return host;
        }

        /// <summary>
        /// Asks the unit to connect to (or disconnect from) this server on the port, watching plate reads.
        /// </summary>
        public static bool Subscribe(string unitUrl, int port, bool connect)
        {
            var factory = new ChannelFactory<IPlateReaderWcfService>(new BasicHttpBinding(BasicHttpSecurityMode.None) { MaxReceivedMessageSize = int.MaxValue }, unitUrl);
            try
            {
                var unit = factory.CreateChannel();
                var accepted = unit.ConnectToExternalSystem("127.0.0.1", port, connect);
                if (connect)
                {
                    unit.WatchItem("127.0.0.1", PlateReaderWatchItems.PlateEvent, true);
                }

                return accepted;
            }
            finally
            {
                factory.Abort();
            }
        }
    }
}
