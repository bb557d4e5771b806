/*
 * Starts the package manager process: it loads configuration for the current environment, sets up
 * log stores and the database folder, and then picks one action from the command-line flags. That
 * action registers the process as an auto-starting LocalSystem Windows service, deletes that
 * service, runs the web host as a service or in the console, or prints help. Registration stores a
 * command line that repeats the current arguments plus the service flag, so a later service start
 * comes back through Main into the service branch. One static logger is shared by every step and
 * handed to the web host.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Infrastructure;
using QualaZo.Tools.Cuistot.Infrastructure.Configurations;
using QualaZo.Tools.Cuistot.Infrastructure.Implementations;
using DasMulli.Win32.ServiceUtils;
using Microsoft.Extensions.Configuration;

namespace QualaZo.Tools.Cuistot
{
    public class Program
    {
        /// <summary>
        /// Shared by every method here; its stores are registered in RegisterLogStores before Main
        /// writes anything, and the same instance is passed to the web host runners.
        /// </summary>
        private static readonly ILogger Logger = new LoggerManager();

        /// <summary>
        /// Flags are matched by exact, case-sensitive equality against any argument, so
        /// "--Interactive" or "-I" fall through to help.
        /// </summary>
        private const string InteractiveFlag = "--interactive";
        private const string InteractiveFlag2 = "-run";
        private const string RegisterServiceFlag = "-i";
        private const string RegisterServiceFlag2 = "/i";
        private const string RunAsServiceFlag = "--service";
        private const string UnregisterServiceFlag = "-u";
        private const string UnregisterServiceFlag2 = "/u";

        public static IConfigurationRoot GetConfiguration(string basePath)
        {
            var builder = new ConfigurationBuilder();
            // The variable may be unset, in which case null is passed on as the environment name.
            var environmentName = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            Infrastructure.Web.Api.Program.BuildConfiguration(builder, basePath, environmentName);
            return builder.Build();
        }

        public static void Main(string[] args)
        {
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var configuration = GetConfiguration(baseDirectory);
            var log = Logger.GetLog("Cuistot");

            // Both setup steps run before the arguments are read, so even a help request creates
            // the log folder and the database folder.
            RegisterLogStores(baseDirectory, configuration);
            CreateDatabasePath(log, baseDirectory, configuration);

            // The joined arguments are attached to the start entry and to any error entry.
            var logParameters = new Dictionary<string, object> {{"Arguments", string.Join(" ", args)}};

            log.Trace("-----------------------------------------------------------");
            log.Trace("Cuistot process is started.", logParameters);
            try
            {
                // Branch order sets precedence: with both "-i" and "-u" present, only registration
                // happens.
                if (args.Contains(RegisterServiceFlag) || args.Contains(RegisterServiceFlag2))
                {
                    log.Trace("Registering Cuistot as a service.");
                    RegisterService(log);
                    log.Trace("Registered Cuistot as a service.");
                }
                else if (args.Contains(UnregisterServiceFlag) || args.Contains(UnregisterServiceFlag2))
                {
                    log.Trace("Unregistering Cuistot as a service.");
                    UnregisterService(log);
                    log.Trace("Unregistered Cuistot as a service.");
                }
                else if (args.Contains(RunAsServiceFlag))
                {
                    log.Trace("Running Cuistot as a service.");
                    args = args
                        .Where(a => a != RunAsServiceFlag) // The guard. If it remains in, RunAsService will fail. Forever. We don't want forever.
                        .ToArray();

                    Infrastructure.Web.Api.Program.RunAsService(Logger, args, baseDirectory);
                    log.Trace("Ran Cuistot as a service.");
                }
                else if (args.Contains(InteractiveFlag) || args.Contains(InteractiveFlag2))
                {
                    log.Trace("Running Cuistot interactively.");
                    // Main is synchronous, so the returned task is blocked on until the console
                    // host stops.
                    Infrastructure.Web.Api.Program.RunInteractive(Logger, args, baseDirectory).GetAwaiter().GetResult();
                    log.Trace("Ran Cuistot interactively - after.");
                }
                else
                {
                    log.Trace("Running Cuistot interactive help.");
                    DisplayHelp();
                    log.Trace("Ran Cuistot interactive help.");
                }
            }
            catch (Exception exc)
            {
                // Every failure is caught here, so Main returns normally and the process exit code
                // stays 0 even after an error.
                log.Error($"Process encountered an unexpected error: {exc.Message}", exc, logParameters);
                Console.WriteLine($"An error occurred: {exc.Message}.");
            }

            // Always reached, because no exception leaves the try block.
            log.Trace("Cuistot process has now ended.");
        }

        private static void DisplayHelp()
        {
            Console.WriteLine(
                "Lantedor QualaZo - Cuistot - Packages manager for QualaZo Appliances. This service manages the transfer, execution and inventory of packages.");
            Console.WriteLine();

            Console.WriteLine(
                "This application is intended to be running as a service. Use one of the following options:");
            Console.WriteLine(
                "  -i, /i         Registers this program as a service named \"Lantedor QualaZo - Cuistot\"");
            Console.WriteLine("                 All additional arguments will be passed to ASP.NET Core's WebHostBuilder.");
            Console.WriteLine("  -u, /u         Removes the windows service created by -i.");
            Console.WriteLine("  -run,");
            Console.WriteLine(
                "  --interactive  Runs the underlying asp.net core app in a console window. Useful to test arguments.");
            Console.WriteLine(
                "  --service      Runs the underlying asp.net core app as a service.");
            Console.WriteLine();
        }

        private static string EscapeCommandLineArgument(string arg)
        {
            // Backslashes directly before a quote are doubled and the quote is escaped, e.g. a"b
            // becomes a\"b.
            arg = System.Text.RegularExpressions.Regex.Replace(arg, @"(\\*)" + "\"", @"$1$1\" + "\"");
            // Trailing backslashes are doubled so they cannot escape the closing quote; e.g.
            // C:\dir\ becomes "C:\dir\\".
            arg = "\"" + System.Text.RegularExpressions.Regex.Replace(arg, @"(\\+)$", @"$1$1") + "\"";
            return arg;
        }

        private static void RegisterService(ILog log)
        {
            // The register flags are dropped so the service does not register itself again on
            // start, and the service flag is appended last so the started process takes the
            // service branch.
            var args = Environment.GetCommandLineArgs()
                                  .Where(arg => arg != RegisterServiceFlag && arg != RegisterServiceFlag2)
                                  .Select(EscapeCommandLineArgument)
                                  .Append(RunAsServiceFlag);
            var exePath = Process.GetCurrentProcess().MainModule.FileName;
            // When the host is dotnet (dotnet.exe on Windows), the first argument is the application
            // path that dotnet must load, so it is kept; otherwise it names the executable already in
            // exePath and is skipped.
            if (!Path.GetFileNameWithoutExtension(exePath).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            {
                args = args.Skip(1);
            }

            string fullServiceCommand = EscapeCommandLineArgument(exePath) + " " + string.Join(" ", args);

            // The service name used here must stay equal to the one deleted in UnregisterService.
            var serviceDefinition = new ServiceDefinitionBuilder("LantedorCuistot")
                                    .WithDisplayName("Lantedor QualaZo - Cuistot")
                                    .WithDescription("Packages manager for QualaZo Appliances. This service manages the transfer, execution and inventory of packages.")
                                    .WithBinaryPath(fullServiceCommand)
                                    .WithCredentials(Win32ServiceCredentials.LocalSystem)
                                    .WithAutoStart(true)
                                    .Build();
            new Win32ServiceManager().CreateOrUpdateService(serviceDefinition, false);

            Console.WriteLine($"Successfully registered or updated service \"{"Lantedor QualaZo - Cuistot"}\" (\"{"Packages manager for QualaZo Appliances. This service manages the transfer, execution and inventory of packages."}\").");
            log.Information($"Service \"{"Lantedor QualaZo - Cuistot"}\" (\"{"Packages manager for QualaZo Appliances. This service manages the transfer, execution and inventory of packages."}\") is now registered, or updated.");
        }

        private static void UnregisterService(ILog log)
        {
            new Win32ServiceManager().DeleteService("LantedorCuistot");

            Console.WriteLine($"Successfully unregistered service \"{"Lantedor QualaZo - Cuistot"}\" (\"{"Packages manager for QualaZo Appliances. This service manages the transfer, execution and inventory of packages."}\").");
            log.Information($"Service \"{"Lantedor QualaZo - Cuistot"}\" (\"{"Packages manager for QualaZo Appliances. This service manages the transfer, execution and inventory of packages."}\") is now deregistered.");
        }

        private static void RegisterLogStores(string appBasePath, IConfigurationRoot configuration)
        {
            // Falls back to the application base directory when LogStorePath is absent; a relative one is taken
            // from there too, as the service's web host runs from that folder, whatever folder started it.
            var logStorePath = Path.Combine(appBasePath, configuration.GetValue("LogStorePath", appBasePath));
            // Detailed logging is off unless the setting is present and true.
            var shouldLogDetails = configuration.GetValue("EnableDetailedLogging", false);

            if (!Directory.Exists(logStorePath))
            {
                Directory.CreateDirectory(logStorePath);
            }

            //  Always register a verbose log store.
            const string jsonVerboseLogFilename = "Cuistot";
            Logger.RegisterLogStore(new ReadableFileLogStore(Path.Combine(logStorePath, jsonVerboseLogFilename)),
                GenericLogConfig.VerboseLog);

            //  Always register sharp log store.
            var udpClient = new UdpClient();
            // Every store, including the detailed one below, uses the same verbose configuration;
            // only the number of stores changes with the setting.
            Logger.RegisterLogStore(new SharpLogStore(udpClient), GenericLogConfig.VerboseLog);

            //  Register details log store if detailed logging is specified in application configuration file.
            if (shouldLogDetails)
            {
                const string jsonDetailedLogFilename = "Cuistot-detailed";

                Logger.RegisterLogStore(new DetailedFileLogStore(Path.Combine(logStorePath, jsonDetailedLogFilename)),
                    GenericLogConfig.VerboseLog);
            }
        }

        private static void CreateDatabasePath(ILog log, string baseDirectory, IConfigurationRoot configuration)
        {
            var dbBuilder = new DbConnectionStringBuilder();
            // With no connection string, a file name relative to the base directory is used.
            var connectionString = configuration.GetConnectionString("CuistotDatabase");
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                connectionString = "CuistotDatabase.db";
                log.Trace($"Database connection not specified, will default to: {connectionString}.");
            }
            else
            {
                // Only using the builder to extract the "data source" parameter.
                dbBuilder.ConnectionString = connectionString;
                // Keys in DbConnectionStringBuilder are case-insensitive, so "Data
                // Source=data\cuistot.db" yields data\cuistot.db here.
                connectionString = dbBuilder["data source"] as string;
            }
            if (!Path.IsPathRooted(connectionString))
            {
                // For example, data\cuistot.db becomes <base directory>\data\cuistot.db.
                connectionString = Path.Combine(baseDirectory, connectionString);
                log.Trace($"Database path is relative. Resolving from assembly location at {connectionString}.");
            }

            // Only the folder is created; the database file itself is left for whatever opens the
            // connection.
            string dbRootPath = Path.GetDirectoryName(connectionString);
            if (!Directory.Exists(dbRootPath))
            {
                log.Trace($"Database root path does not exist. Will create {dbRootPath}.");
                Directory.CreateDirectory(dbRootPath);
            }
        }
    }
}
