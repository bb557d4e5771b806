namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Hosting
{
    using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Entities;
    using Lantedor.LicensePlateManagement.PlateReader.Api.Portal;
    using System;

    public sealed class PlateReaderWebApp: IWebApp
    {
        private readonly IDisposable m_host;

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

            m_host = Microsoft.Owin.Hosting.WebApp.Start<SelfHost>(options);
        }

        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }

            m_host.Dispose();
            m_disposed = true;
        }
    }
}
