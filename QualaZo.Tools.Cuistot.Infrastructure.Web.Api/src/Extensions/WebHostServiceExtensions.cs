using QualaZo.Tools.Cuistot.Common.Helpers;
using Microsoft.AspNetCore.Hosting;
using System.ServiceProcess;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Extensions
{
    /// <summary>
    /// Web API WebHostService extensions
    /// </summary>
    public static class WebHostServiceExtensions
    {
        /// <summary>
        /// Runs as windows service
        /// </summary>
        /// <param name="host">The host.</param>
        public static void RunAsCuistotService(this IWebHost host)
        {
            var cuistotService = new CuistotService(host);

            ServiceBase.Run(cuistotService);
        }
    }
}
