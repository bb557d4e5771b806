/*
 * Builds and runs the web host for the launcher (Cuistot): configuration from appsettings.json (and
 * appsettings.{environment}.json, environment variables, command line), the launcher's logger
 * handed to Startup, Kestrel on the endpoints of the "Kestrel" configuration section; off Windows,
 * the stand-ins of stubs/CuistotWindowsStandIns in place of the Windows pieces.
 */
using System;
using System.Threading.Tasks;
using Cuistot.WindowsStandIns;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Extensions;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api
{
    public static class Program
    {
        public static void BuildConfiguration(IConfigurationBuilder builder, string basePath, string environmentName)
        {
            builder.SetBasePath(basePath)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: false)
                .AddJsonFile($"appsettings.{environmentName}.json", optional: true, reloadOnChange: false)
                .AddEnvironmentVariables();
        }

        public static IWebHost BuildWebHost(ILogger logger, string[] args, string baseDirectory)
        {
            return WebHost.CreateDefaultBuilder(args)
                .UseContentRoot(baseDirectory)
                .ConfigureAppConfiguration((context, builder) =>
                {
                    builder.Sources.Clear();
                    BuildConfiguration(builder, baseDirectory, context.HostingEnvironment.EnvironmentName);
                    builder.AddCommandLine(args);
                })
                .ConfigureServices(services =>
                {
                    services.AddSingleton(logger);
                    // Off Windows, the Windows pieces are the stand-ins of stubs/CuistotWindowsStandIns.
                    if (!OperatingSystem.IsWindows())
                    {
                        services.AddWindowsStandIns();
                    }
                })
                .UseStartup<Startup>()
                .Build();
        }

        public static void RunAsService(ILogger logger, string[] args, string baseDirectory)
        {
            // A service starts in the system folder: the relative paths of the settings (database, JWT key, package
            // folders) name files beside the program, where the launcher resolves the database folder.
            System.IO.Directory.SetCurrentDirectory(baseDirectory);
            BuildWebHost(logger, args, baseDirectory).RunAsCuistotService();
        }

        public static Task RunInteractive(ILogger logger, string[] args, string baseDirectory)
        {
            return BuildWebHost(logger, args, baseDirectory).RunAsync();
        }
    }
}
