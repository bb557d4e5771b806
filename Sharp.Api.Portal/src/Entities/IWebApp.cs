using System;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Entities
{
    /// <summary>
    /// A started web host; disposing it stops it.
    /// </summary>
    public interface IWebApp : IDisposable
    {
        IWebAppConfig Config { get; }

        string[] HostUrls { get; }

        bool IsSecured { get; }
    }
}
