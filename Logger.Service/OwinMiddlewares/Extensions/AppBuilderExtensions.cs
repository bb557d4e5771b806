using System;
using System.Collections.Generic;
using System.Linq;
using Owin;

namespace Lantedor.LicensePlateManagement.OwinMiddlewares.Extensions
{
    public static class AppBuilderExtensions
    {
        /// <summary>
        /// When the host's first (primary) address is https, as in Sharp.Api.Portal's WebAppConfig once the web app
        /// is secured, a request that arrives over http is redirected (307, method kept) to the same
        /// path and query on that address; an unsecured host (http first) answers over http.
        /// </summary>
        public static IAppBuilder UseHttpsRedirect(this IAppBuilder app)
        {
            var addresses = app.Properties.TryGetValue("host.Addresses", out var value)
                ? value as IList<IDictionary<string, object>>
                : null;
            var https = addresses?.Take(1).FirstOrDefault(a => a.TryGetValue("scheme", out var scheme) && "https".Equals(scheme as string, StringComparison.OrdinalIgnoreCase));
            if (https == null)
            {
                return app;
            }

            https.TryGetValue("port", out var port);
            return app.Use(async (context, next) =>
            {
                if (context.Request.IsSecure)
                {
                    await next();
                    return;
                }

                var target = new UriBuilder(context.Request.Uri) { Scheme = "https", Port = int.Parse((string)port ?? "443") };
                context.Response.StatusCode = 307;
                context.Response.Headers.Set("Location", target.Uri.AbsoluteUri);
            });
        }
    }
}
