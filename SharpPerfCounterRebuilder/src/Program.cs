using System.ServiceProcess;

namespace SharpPerfCounterRebuilder
{
    class Program
    {
        static void Main(string[] args)
        {
            var a = new SharpPerfCounterRebuilder();
            a.Rebuild();
        }
    }
}
