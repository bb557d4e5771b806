/*
 * Runs the web host as a Windows service and writes a log entry at each lifecycle step before
 * passing control to the base WebHostService. The constructor obtains the log from the host's
 * services, so the log is ready before any lifecycle callback uses it.
 */
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Infrastructure.Extensions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.WindowsServices;
using Microsoft.Extensions.DependencyInjection;
using System.ServiceProcess;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api
{
    public class CuistotService : WebHostService
    {
        public const string ServiceDescription = "Packages manager for QualaZo Appliances. This service manages the transfer, execution and inventory of packages.";
        public const string ServiceDisplayName = "Lantedor QualaZo - Cuistot";
        public const string ServiceInternalName = "LantedorCuistot";

        public CuistotService(IWebHost host) : base(host)
        {
            // GetRequiredService throws if no ILogger is registered, so the service cannot be
            // constructed without logging configured.
            var loggerFactory = host.Services.GetRequiredService<ILogger>();
            m_log = loggerFactory.GetLog("WebHostService");
        }

        private ILog m_log;

        protected override void OnStarting(string[] args)
        {
            m_log.Information("Cuistot Web host is starting...");

            // Logging comes before the base call, so the message is written before the host itself
            // starts.
            base.OnStarting(args);
        }

        protected override void OnStarted()
        {
            m_log.Information("Cuistot Web host is started...");
            base.OnStarted();
        }

        protected override void OnStopping()
        {
            m_log.Information("Cuistot Web host is stopping...");

            // Logging first records the stop request before the base class shuts the host down.
            base.OnStopping();
        }
    }
}
