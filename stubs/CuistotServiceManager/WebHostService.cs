// Stand-in for Microsoft.AspNetCore.Hosting.WindowsServices.WebHostService (package not served for
// net10.0): a service that starts the web host when the service starts and stops it when it stops.
using System;
using System.ServiceProcess;
using Microsoft.AspNetCore.Hosting;

namespace Microsoft.AspNetCore.Hosting.WindowsServices
{
    public class WebHostService : ServiceBase
    {
        private readonly IWebHost m_host;

        public WebHostService(IWebHost host)
        {
            m_host = host ?? throw new ArgumentNullException(nameof(host));
        }

        protected sealed override void OnStart(string[] args)
        {
            OnStarting(args);
            m_host.Start();
            OnStarted();
        }

        protected sealed override void OnStop()
        {
            OnStopping();
            m_host.StopAsync().GetAwaiter().GetResult();
            m_host.Dispose();
            OnStopped();
        }

        protected virtual void OnStarting(string[] args)
        {
        }

        protected virtual void OnStarted()
        {
        }

        protected virtual void OnStopping()
        {
        }

        protected virtual void OnStopped()
        {
        }
    }
}
