// Stand-in for the in-vehicle Patroller application: connects to a plate reader's Patroller extension and prints the
// reads it pushes. Usage: PatrollerStandIn <unit host> <SNTP port, 0 for none>
using System;

namespace PatrollerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: PatrollerStandIn <unit host> <SNTP port, 0 for none>");
                return 1;
            }

            var sntpPort = int.Parse(args[1]);
            var sntp = sntpPort > 0 ? SntpServer.Host(sntpPort) : null;
            using (var vehicle = new VehicleClient())
            {
                vehicle.BestPlateServiceChanged += (s, e) => Console.WriteLine($"Read {e.BestPlate?.LprRead}");
                vehicle.Connect($"net.tcp://{args[0]}:4545/PlateReader/", Environment.MachineName, sntpPort);
                Console.WriteLine($"Connected to unit {vehicle.Unit.GetSerialNumber()}. Press Enter to stop.");
                Console.ReadLine();
            }

            sntp?.Close();
            return 0;
        }
    }
}
