// Stand-in for System.ServiceProcess.ServiceController (Windows service control; throws
// PlatformNotSupportedException off Windows): reads and changes the service table that the sc.exe
// stand-in keeps (stubs/CuistotWindowsPrograms/sc.exe): services.tsv in the folder named by the
// CUISTOT_STANDIN_STATE environment variable (default: cuistot-standins in the temporary folder).
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        private readonly string m_name;

        public ServiceController(string name)
        {
            m_name = name;
        }

        private static string TablePath => Path.Combine(
            Environment.GetEnvironmentVariable("CUISTOT_STANDIN_STATE") ?? Path.Combine(Path.GetTempPath(), "cuistot-standins"),
            "services.tsv");

        public ServiceControllerStatus Status => Find()[1] == "RUNNING" ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

        public void Start() => SetState("RUNNING");

        public void Stop() => SetState("STOPPED");

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > end)
                {
                    throw new TimeoutException($"Service {m_name} did not reach {desiredStatus} in time.");
                }

                Thread.Sleep(100);
            }
        }

        private string[] Find()
        {
            var row = File.Exists(TablePath)
                ? File.ReadAllLines(TablePath).Select(l => l.Split('\t')).FirstOrDefault(f => string.Equals(f[0], m_name, StringComparison.OrdinalIgnoreCase))
                : null;
            return row ?? throw new InvalidOperationException($"Service {m_name} was not found on computer '.'.");
        }

        private void SetState(string state)
        {
            Find();
            var lines = File.ReadAllLines(TablePath).Select(l =>
            {
                var f = l.Split('\t');
                if (string.Equals(f[0], m_name, StringComparison.OrdinalIgnoreCase))
                {
                    f[1] = state;
                }

                return string.Join("\t", f);
            }).ToArray();
            File.WriteAllLines(TablePath, lines);
        }

        public void Dispose()
        {
        }
    }
}
