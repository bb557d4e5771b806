// Stand-in for System.ServiceProcess.ServiceBase as Cuistot's service host calls it (ServiceBase.Run
// throws PlatformNotSupportedException off Windows): Run plays the service manager, starting the
// service in this process and stopping it on Ctrl+C or SIGTERM.
using System;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceBase : IDisposable
    {
        public string ServiceName { get; set; }

        public static void Run(ServiceBase service)
        {
            using (var stopped = new ManualResetEventSlim())
            {
                ConsoleCancelEventHandler onCancel = (s, e) => { e.Cancel = true; stopped.Set(); };
                Console.CancelKeyPress += onCancel;
                AppDomain.CurrentDomain.ProcessExit += (s, e) => stopped.Set();

                Console.WriteLine($"[service manager stand-in] starting service '{service.GetType().Name}'.");
                service.OnStart(Environment.GetCommandLineArgs());
                stopped.Wait();
                Console.WriteLine($"[service manager stand-in] stopping service '{service.GetType().Name}'.");
                service.OnStop();
                Console.CancelKeyPress -= onCancel;
            }
        }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        public void Dispose()
        {
        }
    }
}
