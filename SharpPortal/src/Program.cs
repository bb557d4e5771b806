/*
 * Builds an HTTP.sys web host that listens on ports 80 and 443 for any hostname. Under a debugger
 * or with --debug, it runs in the console as Development from the current directory. Otherwise it
 * runs as a Windows service from a fixed directory.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.WindowsServices;
using Microsoft.AspNetCore.Server.HttpSys;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace SharpPortal
{
    public class Program
    {
        public const string SourceName = "SharpPortal";

        public static void Main(string[] args)
        {
            bool debug = System.Diagnostics.Debugger.IsAttached || args.Contains("--debug");
            string directory = debug ? System.IO.Directory.GetCurrentDirectory() : "D:\\QualaZo\\SharpPortal";
            if (debug)
            {
                // This is set before the builder is created because WebHostBuilder reads
                // ASPNETCORE_ variables when it is constructed.
                System.Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "Development");
            }
            var config = new WebHostBuilder()
                .UseContentRoot(directory)
                .UseIISIntegration()
                .UseStartup<Startup>()
                .UseUrls(new[] { "http://+:80/", "https://+:443/" })
                .UseHttpSys((options) =>
                {
                    // With no schemes and anonymous access allowed, HTTP.sys passes every request
                    // through without a Windows identity.
                    options.Authentication.Schemes = AuthenticationSchemes.None;
                    options.Authentication.AllowAnonymous = true;
                })
                .Build();
            if (debug)
            {
                config.Run();
            }
            else
            {
                // This blocks until the Windows service control manager stops the service.
                config.RunAsService();
            }
        }
    }
}
