// Start of the LPM server stand-in: mono LpmServer.exe <base uri> <pre-shared key> <certificate thumbprint>
// (the unit's Config/LpmProtocolSettings.json names the same uri, key and thumbprint); it prints what units
// send it and runs until Enter (or, without a console, until killed).
using System;
using System.Threading;

namespace LpmServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (new LpmServerStandIn(args[0], args[1], args[2]))
            {
                Console.WriteLine($"LPM server listening on {args[0]}");
                if (Console.IsInputRedirected || Console.ReadLine() == null)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
            }
        }
    }
}
