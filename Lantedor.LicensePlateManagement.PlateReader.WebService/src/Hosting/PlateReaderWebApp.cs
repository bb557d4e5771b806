namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Hosting
{
    using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Entities;
    using Lantedor.LicensePlateManagement.PlateReader.Api.Portal;
    using System;

    public sealed class PlateReaderWebApp: IWebApp
    {
        private readonly IDisposable m_host;

        private System.Net.HttpListener m_listener;

        private bool m_disposed;

        public static uint BasePort => WebAppConfig.BasePort;

        public static string BaseScheme => WebAppConfig.BaseScheme;

        public IWebAppConfig Config { get; }

        public static uint SecureBasePort => WebAppConfig.SecureBasePort;

        public static string SecureBaseScheme => WebAppConfig.SecureBaseScheme;

        public string[] HostUrls => new string[]
        {
            Config.PrimaryHostUrl,
            Config.SecondaryHostUrl
        };

        public bool IsSecured => Config.IsSecured;

        public PlateReaderWebApp(IWebAppConfig config)
        {
            Config = config;

            var options = new Microsoft.Owin.Hosting.StartOptions();
            options.Urls.Add(Config.PrimaryHostUrl);
            options.Urls.Add(Config.SecondaryHostUrl);

            m_host = Microsoft.Owin.Hosting.WebApp.Start(options, app =>
            {
                m_listener = (System.Net.HttpListener)app.Properties[typeof(System.Net.HttpListener).FullName];
                new SelfHost().Configuration(app);
            });
        }

        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }

            // OWIN 3.0.1's accept loop stops on the ObjectDisposedException of a closed listener, but a
            // loop that checked IsListening just before a Stop dies on BeginGetContext's InvalidOperationException
            // and ends the process: the listener is closed first, so a late accept sees it disposed.
            m_listener.Close();
            try
            {
                m_host.Dispose();
            }
            catch (ObjectDisposedException)
            {
                // Mono: OWIN's Stop of the already closed listener.
            }
            m_disposed = true;
        }
    }
}
