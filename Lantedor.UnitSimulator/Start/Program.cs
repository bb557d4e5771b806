/*
 * Starts simulated units: Lantedor.UnitSimulator.Start.exe [count] [units XML]. The units XML
 * defaults to SimulatorFiles/ConfigFiles/Units.xml beside the program (SimulatorHelper makes that
 * folder the current directory, so paths in the XML are relative to the program). Each unit's HTTP
 * and RTSP ports (and its serial ports' TCP ports) are printed; the units run until Ctrl+C.
 */
using System;
using System.Threading;
using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Utilities;

namespace Lantedor.UnitSimulator.Start
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int count = args.Length > 0 ? int.Parse(args[0]) : 1;
            string unitsXml = args.Length > 1 ? args[1] : System.IO.Path.Combine(SimulatorHelper.GetConfigFilePath(), "Units.xml");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            using (var units = new SimulatedUnits())
            {
                units.CreateUnits(count, unitsXml);
                foreach (Unit unit in units)
                {
                    unit.EventLogger += (sender, log) => Console.WriteLine("{0}: {1} {2}", unit.Name, log.Severity, log.Line);
                    Console.WriteLine("{0}: HTTP port {1}, RTSP port {2}, serial TCP ports {3}", unit.Name, unit.UnitConfig.Port, unit.UnitConfig.RtspPort,
                        string.Join(" ", unit.XMLConfig.GetSerialPortTcpPorts()));
                }
                Console.WriteLine("Running; Ctrl+C stops.");
                stop.WaitOne();
            }
            return 0;
        }
    }
}
