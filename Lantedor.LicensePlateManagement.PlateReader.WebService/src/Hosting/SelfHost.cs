namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Hosting
{
    using System.Web.Http;
    using System.Web.Http.Controllers;
    using System.Web.Http.Filters;
    using Autofac;
    using Autofac.Integration.WebApi;
    using Microsoft.AspNet.OData.Extensions;
    using Converters;
    using Filters;
    using Microsoft.AspNet.SignalR;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Owin;
    using WebService.Diagnostics;
    using WebService.Entities;
    using Lantedor.LicensePlateManagement.OwinMiddlewares.Extensions;
    using Lantedor.LicensePlateManagement.OwinMiddlewares;
    using Lantedor.LicensePlateManagement.Sharp.Common.Diagnostics;
    using Lantedor.LicensePlateManagement.PlateReader.Api.DaldeNia.Diagnostics;
    using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics;

    /// <summary>
    /// Defines an OWIN self host.
    /// </summary>
    public class SelfHost
    {
        /// <summary>
        /// Gets the <see cref="IContainer"/> to use to resolve dependencies.
        /// </summary>
        private static IContainer Container { get; set; }

        static SelfHost()
        {
            var defaultTraceListener = new LogClientWriterCombinedTraceListener("Web Services", false);
            defaultTraceListener.RegisterTraceSource(Api.DaldeNia.Diagnostics.Logger.Current, false);
            defaultTraceListener.RegisterTraceSource(Api.Integration.Diagnostics.Logger.Current, false);
            defaultTraceListener.RegisterTraceSource(Api.Portal.Diagnostics.Logger.Current, false);
            defaultTraceListener.RegisterTraceSource(Diagnostics.Logger.Current, false);
            defaultTraceListener.RegisterTraceSource(DaldeNia.Diagnostics.Logger.Current, false);
        }

        /// <summary>
        /// Configure the self-host and its dependencies.
        /// </summary>
        /// <param name="container">The dependency injection container.</param>
        public static void Configure(IContainer container) => Container = container;

        /// <summary>
        /// Configures the self-host.
        /// </summary>
        /// <param name="appBuilder">Application builder.</param>
        public void Configuration(IAppBuilder appBuilder)
        {
            // Mono's HttpListener answers a POST or PUT that has neither Content-Length nor a chunked body with
            // 411 and closes its response and connection, yet hands the request on: it runs as a bodyless request
            // from an unknown caller, and its own answer goes nowhere (set on the closed response, it would throw
            // where OWIN ends the request, and end the program).
            appBuilder.Use(async (context, next) =>
            {
                var listenerContext = context.Get<System.Net.HttpListenerContext>(typeof(System.Net.HttpListenerContext).FullName);
                if (listenerContext?.Response.StatusCode == 411)
                {
                    context.Request.RemoteIpAddress = null;
                    context.Environment["server.IsLocal"] = false;
                    context.Response.Body = System.IO.Stream.Null;
                    context.Environment["owin.ResponseHeaders"] = new System.Collections.Generic.Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase);
                    await next();
                    context.Response.StatusCode = 0;
                    context.Response.ReasonPhrase = null;
                    return;
                }
                await next();
            });
            appBuilder.Use(typeof(JwtAuthenticationMiddleware));
            appBuilder.Use(typeof(DigestAuthenticationMiddleware));
            appBuilder.Use(typeof(LocalHostWithoutAuthMiddleware));
            appBuilder.Use(typeof(SecurityHeadersMiddleware));
            appBuilder.UseHttpsRedirect();

            var configuration = new HttpConfiguration
            {
                DependencyResolver = new AutofacWebApiDependencyResolver(Container)
            };

            ConfigureFilters(configuration.Filters);
            configuration.MapHttpAttributeRoutes();

            // OData query options of the [EnableQuery] routes (Integration's reads), as PlateReader.WebHostCore's
            // host set them.
            configuration.EnableDependencyInjection();
            configuration.Count().Filter().OrderBy().Expand().Select().MaxTop(250);

            configuration.Formatters.JsonFormatter.SerializerSettings.Converters.Add(new JsonConvertConverter<System.Collections.Generic.Dictionary<string, byte[]>>());
            configuration.Formatters.JsonFormatter.SerializerSettings.Converters.Add(new JsonConvertConverter<System.Collections.Generic.IDictionary<string, Sharp.Common.Entities.ImageFeedType>>());
            configuration.Formatters.JsonFormatter.SerializerSettings.Converters.Add(new JsonConvertConverter<System.Collections.Generic.List<Lantedor.Geometry.Point2D>>());
            configuration.Formatters.JsonFormatter.SerializerSettings.Converters.Add(new JsonConvertPlateConverter());
            configuration.Formatters.JsonFormatter.SerializerSettings.Converters.Add(new JsonConvertCustomFieldConverter());
            configuration.Formatters.JsonFormatter.SerializerSettings.Converters.Add(new StringEnumConverter());

            configuration.Formatters.Remove(configuration.Formatters.XmlFormatter);

            ConfigureRoutes(configuration.Routes);
            ConfigureServices(configuration.Services);

            configuration.EnsureInitialized();

            ApiDocumentation.Initialize(configuration);

            appBuilder.UseWebApi(configuration);
            RegisterHubs(appBuilder, Container);
        }

        /// <summary>
        /// Configures the filters to use at the global level.
        /// </summary>
        /// <param name="filters">The filters collection.</param>
        private static void ConfigureFilters(HttpFilterCollection filters)
        {
            filters.Add(new System.Web.Http.AuthorizeAttribute());
            filters.Add(new DefaultExceptionFilterAttribute());
            filters.Add(new NoCacheHeaderFilter());
        }

        /// <summary>
        /// Configures the routes for web api.
        /// </summary>
        /// <param name="routes">The <see cref="HttpRouteCollection"/> to configure</param>
        private static void ConfigureRoutes(HttpRouteCollection routes)
        {
            routes.MapHttpRoute(
                name: "Portal",
                routeTemplate: "Portal/Performance",
                defaults: new { controller = "Performance" });
        }

        /// <summary>
        /// Configures the services for web api.
        /// </summary>
        /// <param name="services">The <see cref="ServicesContainer"/> to configure</param>
        private static void ConfigureServices(ServicesContainer services)
        {
            // Web API's own test for a controller type, except that a type that can't be loaded (under
            // Mono, Lantedor.dll's WPF-using types) is no controller instead of failing the whole scan.
            services.Replace(typeof(System.Web.Http.Dispatcher.IHttpControllerTypeResolver), new System.Web.Http.Dispatcher.DefaultHttpControllerTypeResolver(type =>
            {
                try
                {
                    return type != null && type.IsClass && type.IsVisible && !type.IsAbstract
                        && typeof(IHttpController).IsAssignableFrom(type)
                        && type.Name.EndsWith("Controller", System.StringComparison.OrdinalIgnoreCase);
                }
                catch (System.TypeLoadException)
                {
                    return false;
                }
            }));
        }

        private static void RegisterHubs(IAppBuilder appBuilder, IContainer container)
        {
            var hubConfig = new HubConfiguration
            {
                EnableJSONP = false,
                EnableDetailedErrors = false,
                EnableJavaScriptProxies = false,
                Resolver = container.Resolve<IDependencyResolver>()
            };

            appBuilder.Map("/signalr", map => map.RunSignalR(hubConfig));

            var configurationManager = hubConfig.Resolver.Resolve<Microsoft.AspNet.SignalR.Configuration.IConfigurationManager>();
            configurationManager.DefaultMessageBufferSize = 600;
        }
    }
}
