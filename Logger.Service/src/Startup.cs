/*
 * OWIN startup that configures SignalR. It registers one shared JSON serializer that writes enums
 * as names and a LogHub factory built on Program.Logger, then adds JWT authentication and HTTPS
 * redirection.
 */
using Lantedor.LicensePlateManagement.OwinMiddlewares;
using Lantedor.LicensePlateManagement.OwinMiddlewares.Extensions;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Owin;

namespace Lantedor.LicensePlateManagement.Logger
{
    class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            JsonSerializer serializer = new JsonSerializer();
            serializer.Converters.Add(new StringEnumConverter());
            GlobalHost.DependencyResolver.Register(typeof(JsonSerializer), () => serializer);
            GlobalHost.DependencyResolver.Register(typeof(LogHub), () => new LogHub(Program.Logger));

            // Added before MapSignalR, so requests pass through this middleware first.
            app.Use<JwtAuthenticationMiddleware>();
            app.UseHttpsRedirect();

            app.MapSignalR();
        }
    }
}
