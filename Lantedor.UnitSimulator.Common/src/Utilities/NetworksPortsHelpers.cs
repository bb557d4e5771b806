/*
 * Hands out TCP ports for simulated units. GetNext takes one port from 16000–18000 for HTTP and
 * three from 12000–15000 for the other services. Each port is found by scanning forward from a
 * cursor that wraps around at the end of its range. A port counts as free when no active TCP
 * connection uses it locally and no TCP listener holds it. The cursors persist across calls, so
 * successive units get different ports even before their listeners are opened.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Lantedor.UnitSimulator.Utilities
{
    /// <summary>
    /// Provides helper functions to look for the network ports
    /// </summary>
    public static class NetworksPortsHelpers
    {
        /// <summary>
        /// Only TCP connections and listeners are checked; a port used only by UDP counts as free.
        /// </summary>
        private static bool PortIsAvailable(ushort port)
        {
            Console.WriteLine("## PortIsAvailable " + port);
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            var tcpConnInfoArray = ipGlobalProperties.GetActiveTcpConnections().Select(i => i.LocalEndPoint.Port).ToList();
            var tcpConnInfoArray2 = ipGlobalProperties.GetActiveTcpListeners().Select(i => i.Port).ToList();

            return tcpConnInfoArray.All(i => i != port) && tcpConnInfoArray2.All(i => i != port);
        }

        public static class GPPortsProvider
        {
            /// <summary>
            /// Makes the four seeks in GetNext one atomic step, so concurrent callers cannot
            /// interleave cursor advances.
            /// </summary>
            private static readonly object s_portsGeneratorMutex = new object();

            private const UInt16 HttpPortMinValue = 16000;
            private const UInt16 HttpPortMaxValue = 18000;
            private const UInt16 OtherPortsMinValue = 12000;
            private const UInt16 OtherPortsMaxValue = 15000;
            private static UInt16 currentHttpPortValue = HttpPortMinValue;
            /// <summary>
            /// Rtsp, OVReadyPort and SerialPort all advance this one cursor, so within a call they
            /// get distinct, increasing free ports unless the scan wraps.
            /// </summary>
            private static UInt16 currentOtherPortsValue = OtherPortsMinValue;

            public class GPPorts
            {
                public UInt16 Http { get; set; }

                public UInt16 Rtsp { get; set; }

                public UInt16 OVReadyPort { get; set; }

                public UInt16 SerialPort { get; set; }
            }

            public static GPPorts GetNext()
            {
                lock (s_portsGeneratorMutex)
                {
                    var gpPorts = new GPPorts();
                    gpPorts.Http = SeekAvailablePort(ref currentHttpPortValue, HttpPortMinValue, HttpPortMaxValue);
                    gpPorts.Rtsp = SeekAvailablePort(ref currentOtherPortsValue, OtherPortsMinValue, OtherPortsMaxValue);
                    gpPorts.OVReadyPort = SeekAvailablePort(ref currentOtherPortsValue, OtherPortsMinValue, OtherPortsMaxValue);
                    gpPorts.SerialPort = SeekAvailablePort(ref currentOtherPortsValue, OtherPortsMinValue, OtherPortsMaxValue);

                    return gpPorts;
                }
            }

            private static UInt16 SeekAvailablePort(ref UInt16 currentPort, UInt16 minValue, UInt16 maxValue)
            {
                UInt16 portsCount = 0;
                // The range length is 2000 for HTTP and 3000 for the other ports.
                UInt16 maxPortLength = (UInt16)(maxValue - minValue);
                while (!PortIsAvailable(currentPort))
                {
                    // Throws once more than maxPortLength advances have all met busy ports,
                    // meaning the whole range has been tried.
                    if (portsCount > maxPortLength)
                    {
                        throw new Exception("The port provider failed to find an available port in the range " + minValue + "-" + maxValue);
                    }

                    // Wraps around; for example, if 18000 is busy, the cursor goes to 18001, which
                    // is above the maximum, so it resets to 16000.
                    if (++currentPort > maxValue)
                    {
                        currentPort = minValue;
                    }

                    portsCount++;
                }

                // Returns the free port and moves the cursor one past it, so the next seek starts
                // beyond it.
                UInt16 foundPort = currentPort;
                if (++currentPort > maxValue)
                {
                    currentPort = minValue;
                }

                return foundPort;
            }
        }
    }
}
