/*
 * The web updater's server: Web API over OWIN self-host at <http|https>://+:<Port>/WebUpdate/
 * (Port: appSettings of the exe.config, default 80 or 443), its controllers resolved by Autofac
 * with one update workflow. Completed is raised when the workflow asks the program to end.
 */
using System;
using System.Configuration;
using System.Web.Http;
using Autofac;
using Autofac.Integration.WebApi;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.WebUpdater.Filters;
using Lantedor.WebUpdater.Helpers;
using Lantedor.WebUpdater.Workflows;
using Microsoft.Owin.Hosting;
using Owin;

namespace Lantedor.WebUpdater
{
    public sealed class WebUpdaterApp : IDisposable
    {
        public const string PortKey = "Port";
        private const string PlateReaderServiceName = "LantedorPlateReader";
        private const string ServerPath = "/WebUpdate/";

        private readonly IContainer m_container;
        private readonly WebUpdaterWorkflow m_workflow;
        private IDisposable m_webServerHost;
        private bool m_disposed;

        public WebUpdaterApp()
        {
            m_workflow = new WebUpdaterWorkflow(BuildBaseUrl("localhost"));
            m_workflow.Completed += (sender, e) => RaiseCompleted();

            var builder = new ContainerBuilder();
            builder.RegisterInstance(m_workflow).As<IWebUpdaterWorkflow>();
            builder.RegisterApiControllers(typeof(WebUpdaterApp).Assembly);
            m_container = builder.Build();
        }

        public event EventHandler Completed;

        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }

            m_disposed = true;
            StopWebServerHost();
            m_workflow.Dispose();
            m_container.Dispose();
        }

        /// <summary>
        /// The plate reader is stopped before any update so that its files are free.
        /// </summary>
        public void PreparePlateReaderForUpdate()
        {
            Logger.Instance.WriteInfo(TraceSourceType.WebUpdater, "Stopping the plate reader before updating.");
            new ServiceManager().StopService(PlateReaderServiceName);
        }

        public void ResumeUpdate()
        {
            m_workflow.ResumeUpdate();
        }

        public void StartWebServerHost()
        {
            var url = BuildBaseUrl("+");
            try
            {
                if (Program.IsSecured)
                {
                    try
                    {
                        HttpApi.DuplicatePortConfig((uint)ReadPort());
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.WriteError(TraceSourceType.WebUpdater, "Unable to bind the certificate to the port: " + e.Message);
                    }
                }

                m_webServerHost = WebApp.Start(url, Configure);
                Logger.Instance.WriteInfo(TraceSourceType.WebUpdater, "WebUpdater is serving " + url);
            }
            catch (Exception e)
            {
                Logger.Instance.WriteError(TraceSourceType.WebUpdater, "Unable to start the web server at " + url + ": " + e);
                RaiseCompleted();
            }
        }

        public void StopWebServerHost()
        {
            if (m_webServerHost != null)
            {
                m_webServerHost.Dispose();
                m_webServerHost = null;
            }
        }

        private static string BuildBaseUrl(string host)
        {
            return string.Format("{0}://{1}:{2}{3}", Program.IsSecured ? "https" : "http", host, ReadPort(), ServerPath);
        }

        private static int ReadPort()
        {
            int port;
            return int.TryParse(ConfigurationManager.AppSettings[PortKey], out port) ? port : (Program.IsSecured ? 443 : 80);
        }

        private void Configure(IAppBuilder app)
        {
            var configuration = new HttpConfiguration();
            configuration.MapHttpAttributeRoutes();
            configuration.Filters.Add(new NoCacheHeaderFilter());
            configuration.DependencyResolver = new AutofacWebApiDependencyResolver(m_container);
            app.UseWebApi(configuration);
        }

        private void RaiseCompleted()
        {
            var completed = Completed;
            if (completed != null)
            {
                completed(this, EventArgs.Empty);
            }
        }
    }
}
