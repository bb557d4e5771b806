/*
 * Entry point that creates one rebuilder and calls its Rebuild method, ignoring command-line
 * arguments.
 */
using System.ServiceProcess;

namespace SharpPerfCounterRebuilder
{
    class Program
    {
        static void Main(string[] args)
        {
            var rebuilder = new SharpPerfCounterRebuilder();
            rebuilder.Rebuild();
        }
    }
}
