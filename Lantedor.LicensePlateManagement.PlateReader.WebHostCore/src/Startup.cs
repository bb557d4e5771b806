/*
 * Sets up the ASP.NET Core host. ConfigureServices registers the API layer, MVC, API versioning,
 * OData, JWT authentication and SignalR, and Configure builds the request pipeline. The
 * constructor without a container leaves m_container null, and AddWebApiLayer then receives null.
 * The pipeline runs the developer exception page or HSTS, HTTPS redirection, the custom error
 * middleware, authentication, CORS, the live-read hub, then MVC with OData exposing Plate as the
 * Reads entity set.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore
{
    using Autofac;
    using Autofac.Extensions.DependencyInjection;
    using Extensions;
    using Hubs;
    using Microsoft.AspNet.OData.Builder;
    using Microsoft.AspNet.OData.Extensions;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Authorization;
    using Microsoft.AspNetCore.Mvc.Infrastructure;
    using Microsoft.AspNetCore.SignalR;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.DependencyInjection.Extensions;
    using Microsoft.OData.Edm;
    using Middlewares;
    using Sharp.Common.Objects.Database.Interface;

    public class Startup
    {
        private readonly IContainer m_container;

        public IConfiguration Configuration { get; }

        private IHostingEnvironment Environment { get; }

        public Startup(IHostingEnvironment env, IConfiguration configuration, IContainer container)
        {
            Environment = env;
            Configuration = configuration;
            m_container = container;
        }

        public Startup(IHostingEnvironment env, IConfiguration configuration)
        {
            Environment = env;
            Configuration = configuration;
        }

        public void Configure(IApplicationBuilder app, IHostingEnvironment env)
        {
            // This should be first in the pipeline to make sure exceptions thrown from other middleware are captured here.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                // HSTS is added only outside development.
                app.UseHsts();
            }

            app.UseHttpsRedirection();

            // Our own custom error handling middleware
            app.UseMiddleware<ErrorHandlingMiddleware>();

            // Authentication
            app.UseAuthentication();

            // Cors
            app.UseCors("DefaultPolicy");

            // Hub messages are buffered up to 31457280 bytes (30 × 1024 × 1024). Because the hub
            // is mapped before MVC, hub requests reach it before MVC routing sees them.
            app.UseSignalR(route => route.MapHub<LiveReadHub>("/v1/livereadhub", options =>
            {
                // 30 megabytes
                options.ApplicationMaxBufferSize = 31457280;
            }));

            // OData: https://devblogs.microsoft.com/odata/reading-data-from-an-odata-service-using-entity-framework-7/
            app.UseMvc(routeBuilder =>
            {
                // Enables $count, $filter, $orderby, $expand and $select for OData routes, and
                // caps $top at 250.
                routeBuilder.Count().Filter().OrderBy().Expand().Select().MaxTop(250);

                // A null route prefix places the OData service at the application root.
                routeBuilder.MapODataServiceRoute("odata", null, GetEdmModel());

                // Lets non-OData MVC routes use OData query options too.
                routeBuilder.EnableDependencyInjection();
            });
        }

        public void ConfigureServices(IServiceCollection services)
        {
            // Outside development, HTTPS redirects use status 308; in development the redirection
            // middleware keeps its defaults.
            if (!Environment.IsDevelopment())
            {
                services.AddHttpsRedirection(options =>
                {
                    //Based on: https://github.com/OWASP/ASVS -- Make sure the redirect code is 308 for all operations
                    options.RedirectStatusCode = StatusCodes.Status308PermanentRedirect;
                });
            }

            // This only adds Api exclusive layer, the Application, Infrastructure & others should be registered with the container by the host.
            services.AddWebApiLayer(m_container);

            services.AddHttpContextAccessor();

            services.TryAddSingleton<IActionContextAccessor, ActionContextAccessor>();

            services.AddMvc(options =>
            {
                // Endpoint routing is turned off because the OData setup in Configure goes through
                // UseMvc's classic route builder.
                options.EnableEndpointRouting = false;
                // When SkipAuthentication is true, a global AllowAnonymousFilter makes every
                // action skip authorization. A missing setting reads as false.
                if (Configuration.GetValue<bool>("SkipAuthentication"))
                {
                    options.Filters.Add(new AllowAnonymousFilter());
                }
            }).SetCompatibilityVersion(CompatibilityVersion.Version_2_2);

            services.AddApiVersioning();
            services.AddOData();

            services.AddJwtAuthentication();

            // SignalR
            services.AddSignalR(options =>
            {
                // Detailed errors send exception messages to hub clients.
                options.EnableDetailedErrors = true;
            });
        }

        // https://devblogs.microsoft.com/odata/reading-data-from-an-odata-service-using-entity-framework-7/
        private static IEdmModel GetEdmModel()
        {
            var builder = new ODataConventionModelBuilder();
            builder.EntitySet<Plate>("Reads");
            return builder.GetEdmModel();
        }


    }
}
