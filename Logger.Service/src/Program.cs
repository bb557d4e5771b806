/*
 * Builds a single Logger that stores its logs in a Logs folder on the drive returned by
 * HardwareAbstractionHelper. That Logger is then run inside Service, either as a console
 * application or under the Windows service control manager.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Sharp.Hal.Emulator;

namespace Lantedor.LicensePlateManagement.Logger
{
    public static class Program
    {
        public static ILogger Logger;

        static void Main(string[] args)
        {
            string firstFixedDrive = HardwareAbstractionHelper.GetFirstFixedDrive();
            string logsPath = Path.Combine(firstFixedDrive, "Logs");
            Logger = new Logger(logsPath);

            // Runs as an application in an interactive session or when -run is passed; otherwise
            // it runs as a service.
            var runAsApplication = Environment.UserInteractive;
            foreach (var arg in args)
            {
                if (arg == "-run")
                    runAsApplication = true;
            }

            if (runAsApplication)
            {
                StartAsApplication();
            }
            else
            {
                StartAsService();
            }
        }

        static void StartAsApplication()
        {
            foreach (var arg in Environment.GetCommandLineArgs())
            {
                // The first positive integer argument delays startup by that many seconds. For
                // example, "5" sleeps 5000 ms, while the executable path and "-run" fail to parse
                // and are skipped.
                if (int.TryParse(arg, out var delay) && delay > 0)
                {
                    Thread.Sleep(delay * 1000);
                    break;
                }
            }

            var application = new Service(Logger);
            application.StartServiceAsync();
            application.WaitForExit();
        }

        static void StartAsService()
        {
            var servicesToRun = new ServiceBase[]
            {
                new Service(Logger)
            };
            // Blocks until the service control manager stops the service.
            ServiceBase.Run(servicesToRun);
        }
    }
}
