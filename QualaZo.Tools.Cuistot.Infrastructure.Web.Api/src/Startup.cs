/*
 * Configures the web host: the runtime calls ConfigureServices before Configure, and both read the
 * configuration and environment the constructor stored. ConfigureServices registers the
 * application layers, a SQLite-backed CuistotDbContext, MVC with Newtonsoft JSON and
 * FluentValidation, MediatR, CORS, authentication, Swagger and SignalR. Configure then builds the
 * request pipeline and applies pending migrations, recreating the database file if SQLite reports
 * it unreadable. Endpoint routing serves only the SignalR hub; controllers go through the MVC
 * router because endpoint routing is disabled in the MVC options. The "DefaultPolicy" name ties
 * the CORS policy to its use in the pipeline.
 */
using AutoMapper;
using QualaZo.Tools.Cuistot.Application.Extensions;
using QualaZo.Tools.Cuistot.Application.Windows.Extensions;
using QualaZo.Tools.Cuistot.Application.Sharp.Extensions;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Domain.Extensions;
using QualaZo.Tools.Cuistot.Infrastructure.Extensions;
using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Extensions;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.Extensions;
using QualaZo.Tools.Cuistot.Infrastructure.SharpV.Extensions;
using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Extensions;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Extensions;
using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Hubs;
using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Middlewares;
using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Implementations;
using FluentValidation;
using FluentValidation.AspNetCore;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.HttpsPolicy;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Swashbuckle.AspNetCore.Swagger;
using System;
using System.Data.Common;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api
{
    /// <summary>Main class that describes and configures the API.</summary>
    public class Startup
    {
        /// <summary>The Cuistot assemblies whose AutoMapper profiles and MediatR handlers are registered.</summary>
        private static readonly Assembly[] CuistotAssemblies =
        {
            typeof(Common.Extensions.ServiceCollectionExtensions).Assembly,
            typeof(Domain.Extensions.ServiceCollectionExtensions).Assembly,
            typeof(Application.Extensions.ServiceCollectionExtensions).Assembly,
            typeof(Application.Windows.Extensions.ServiceCollectionExtensions).Assembly,
            typeof(Application.Sharp.Extensions.ServiceCollectionExtensions).Assembly,
            typeof(Infrastructure.Extensions.ServiceCollectionExtensions).Assembly,
            typeof(Infrastructure.Gpack.Extensions.ServiceCollectionExtensions).Assembly,
            typeof(Infrastructure.Persistence.Extensions.ServiceCollectionExtensions).Assembly,
            typeof(Infrastructure.SharpV.Extensions.ServiceCollectionExtensions).Assembly,
            typeof(Infrastructure.Windows.Extensions.ServiceCollectionExtensions).Assembly,
            typeof(Startup).Assembly
        };

        /// <summary>
        /// Kept from the constructor so Configure and the MVC options callback can obtain the
        /// "Cuistot" log through GetLog.
        /// </summary>
        private readonly ILogger m_loggerFactory;

        /// <summary>The configuration information pulled from the json file.</summary>
        public IConfiguration Configuration { get; }

        /// <summary>The hosting environment.</summary>
        private IHostingEnvironment Environment { get; }

        /// <summary>Regular constructor.</summary>
        public Startup(IHostingEnvironment env, IConfiguration configuration, ILogger loggerFactory)
        {
            // Stored because ConfigureServices has no environment parameter and needs it to decide
            // on HTTPS redirection options.
            Environment = env;
            m_loggerFactory = loggerFactory;
            Configuration = configuration;
            var log = loggerFactory.GetLog("Cuistot");
        }

        /// <summary>
        ///     Configures the HTTP request pipeline.
        /// </summary>
        public void Configure(IApplicationBuilder app, IHostingEnvironment env)
        {
            var log = m_loggerFactory.GetLog("Cuistot");

            LogEnvironmentAndConfiguration(env, log);

            // Do not send the server name header in the response headers.
            app.Use((context, next) =>
            {
                context.Response.Headers.Add("Server", string.Empty);
                return next();
            });

            // Register the Swagger generator and the Swagger UI middlewares.
            app.UseSwagger();

            // The endpoint path is relative to the UI page, so with the default "swagger" prefix
            // it resolves to swagger/v1/swagger.json.
            app.UseSwaggerUI(c => {
                c.SwaggerEndpoint("v1/swagger.json", "Cuistot API V1");
            });

            // Middleware order matters: Swagger sits before both exception handlers, so its
            // failures are not caught by them, while everything registered below is.
            if (env.IsDevelopment())
            {
                log.Warning($"Failing HTTP requests will use the Developer Exception Page because the environment is '{env.EnvironmentName}'.");

                app.UseDeveloperExceptionPage();
            }
            else
            {
                // Outside Development, unhandled exceptions re-execute the request at "/Error",
                // and HSTS tells browsers to use HTTPS only.
                app.UseExceptionHandler("/Error");
                app.UseHsts();
            }

            // Redirects use status 308 outside Development, as set in ConfigureServices.
            app.UseHttpsRedirection();
            app.UseStaticFiles();

            app.UseMiddleware<ErrorHandlingMiddleware>();
            app.UseAuthentication();
            // The name must match the policy added in ConfigureServices.
            app.UseCors("DefaultPolicy");

            // Make sure the database is there.
            using (var scope = app.ApplicationServices.GetService<IServiceScopeFactory>().CreateScope())
            {
                // Created in its own scope because AddDbContext registers the context as scoped,
                // and it is disposed before requests are served.
                var dbContext = scope.ServiceProvider.GetRequiredService<CuistotDbContext>();

                try
                {
                    // Migrations run only under the SQLite provider; any other provider skips this
                    // step.
                    if (dbContext.Database.IsSqlite())
                    {
                        dbContext.Database.Migrate();
                    }
                } 
                catch (Microsoft.Data.Sqlite.SqliteException e) when (e.SqliteErrorCode == 11 || e.SqliteErrorCode == 26)
                {
                    // Repair a corrupt file (SQLITE_CORRUPT, SQLITE_NOTADB) by deleting it; any other failure keeps the data and stops the start.
                    var builder = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = Configuration.GetConnectionString("CuistotDatabase") };
                    // The file path comes from the "data source" key of the configured connection
                    // string; the builder looks keys up without regard to case.
                    var databaseFilePath = builder["data source"] as string;
                    // Pooled connections can keep the file open, which would make the delete fail.
                    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                    File.Delete(databaseFilePath);
                    // Recreates the database from all migrations; if this throws, the exception
                    // leaves Configure and the start stops.
                    dbContext.Database.Migrate();
                }
            }

            app.UseRouting();
            app.UseAuthorization();
            // Only the hub is mapped here; requests that match no endpoint fall through to UseMvc.
            app.UseEndpoints(route =>
            {
                route.MapHub<UpdateHub>("/v1/updatehub", options =>
                {
                    // 1024 * 1024 * 30 = 31,457,280 bytes (30 MiB), the size the server buffers
                    // from a client before applying backpressure.
                    options.ApplicationMaxBufferSize = 1024 * 1024 * 30;
                });
            });
            app.UseMvc();
        }

        /// <summary>
        /// Writes the entry assembly's location and file version and the CuistotCore paths so a log
        /// shows which build and folders a run used.
        /// </summary>
        private void LogEnvironmentAndConfiguration(IHostingEnvironment env, ILog log)
        {
            log.Information($"Hosting environment: {env.EnvironmentName}.");

            // Log some settings
            var assemblyLocation = Assembly.GetEntryAssembly();
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(assemblyLocation.Location);
            var version = fileVersionInfo.FileVersion;
            log.Information($"Assembly Location: {assemblyLocation.Location}.");
            log.Information($"Version: {version}.");
            // GetValue returns null for a missing key, which the interpolation writes as nothing.
            log.Information($"PackageUploadTransferPath: {Configuration.GetSection("CuistotCore").GetValue<string>("PackageUploadTransferPath")}.");
            log.Information($"PackageDownloadTransferPath: {Configuration.GetSection("CuistotCore").GetValue<string>("PackageDownloadTransferPath")}.");
            log.Information($"PackageStoragePath: {Configuration.GetSection("CuistotCore").GetValue<string>("PackageStoragePath")}.");
            log.Information($"ExtractZombieFiles: {Configuration.GetSection("CuistotCore").GetValue<string>("ExtractZombieFiles")}.");
            log.Information($"PackageCachePath: {Configuration.GetSection("CuistotCore").GetValue<string>("PackageCachePath")}.");
        }

        /// <summary>This method gets called by the runtime. Use this method to add services to the container.</summary>
        public void ConfigureServices(IServiceCollection services)
        {
            // 308 keeps the method and body on redirect, so a POST stays a POST after moving to
            // HTTPS.
            if (!Environment.IsDevelopment())
            {
                services.AddHttpsRedirection(options =>
                {
                    // According to https://stackoverflow.com/questions/32037529/is-307-redirect-valid-for-https-redirect
                    // a 308 status code redirect is better in the case of authenticated web services.
                    options.RedirectStatusCode = 308;
                });
            }

            // Scans every listed assembly for AutoMapper profiles; a profile in an assembly
            // missing from the list is not registered.
            services.AddAutoMapper(CuistotAssemblies);
            services.ConfigureSettings(Configuration);

            // Parts of the solution
            services.AddDomainLayer(Configuration);
            services.AddApplicationLayer();
            services.AddApplicationWindowsLayer();
            services.AddApplicationSharpLayer();
            services.AddInfrastructureLayer();
            services.AddInfrastructureGpackLayer();
            services.AddInfrastructureSharpVLayer();
            services.AddInfrastructureWindowsLayer();
            services.AddInfrastructurePersistenceLayer();
            services.AddInfrastructureWebApiLayer();
            // One CertificateProvider instance is shared for the lifetime of the application.
            services.AddSingleton<ICertificateProvider, CertificateProvider>();

            // Read once at startup; the same connection string name is used to find the file when
            // the database is repaired.
            services.AddDbContext<CuistotDbContext>(options => options.UseSqlite(Configuration.GetConnectionString("CuistotDatabase"))
                // The repositories include back-navigations (package -> its executions -> package), which EF Core 3+ ignores with this warning.
                .ConfigureWarnings(w => w.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.CoreEventId.NavigationBaseIncludeIgnored)));

            services.AddMvc(options =>
                {
                    // Controllers keep the MVC router (UseMvc), so their filters apply as before.
                    options.EnableEndpointRouting = false;
                    // Read once at startup; when true, the global AllowAnonymousFilter lets every
                    // MVC controller action through its authorize attributes, but it does not
                    // reach the SignalR hub, which uses endpoint routing.
                    if (Configuration.GetValue<bool>("SkipAuthentication"))
                    {
                        var log = m_loggerFactory.GetLog("Cuistot");
                        log.Warning("Skipping authentication because SkipAuthentication is defined.");
                        options.Filters.Add(new AllowAnonymousFilter());
                    }
                })
                .SetCompatibilityVersion(CompatibilityVersion.Version_2_1)
                .AddNewtonsoftJson()
                .AddFluentValidation(c =>
                {
                    // Stop at the first failing rule.
                    FluentValidation.ValidatorOptions.Global.CascadeMode = FluentValidation.CascadeMode.StopOnFirstFailure;
                });

            // Uses the same assembly list as AutoMapper, so request handlers must live in one of
            // those assemblies.
            services.AddMediatR(CuistotAssemblies);
            
            services.AddApiVersioning();

            // Allow cross-domain requests
            services.AddCors(options =>
            {
                options.AddPolicy("DefaultPolicy", builder =>
                {
                    // Every origin is accepted and echoed back; the callback form is used because
                    // AllowAnyOrigin cannot be combined with AllowCredentials.
                    builder.AllowAnyMethod().AllowAnyHeader().SetIsOriginAllowed(origin => true).AllowCredentials();
                });
            });

            services.ConfigureAuthentication(Configuration);
            services.ConfigureAuthorization(Configuration);
            services.ConfigureSwagger(Configuration);
            // With detailed errors on, exception messages from hub methods are sent to the calling
            // client.
            services.AddSignalR(options =>
            {
                options.EnableDetailedErrors = true;
            });
        }
    }
}
