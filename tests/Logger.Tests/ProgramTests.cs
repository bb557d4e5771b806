using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.Logger.Internals;
using Xunit;

namespace Logger.Tests
{
    public class ProgramTests
    {
        [Theory]
        [InlineData("mono", "Logger.Service.exe -run")]
        [InlineData("mono-service", "-l:logger.lock Logger.Service.exe")]
        public void TheStartedServiceReceivesAnotherProgramsLogInformation(string host, string arguments)
        {
            // Program logs to <first fixed drive>/Logs: "/Logs" under Mono (E:\Logs on the device).
            Directory.CreateDirectory("/Logs");
            var dir = Path.Combine(Path.GetTempPath(), "LoggerProgram" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var file in Directory.GetFiles(".", "*.dll").Concat(new[] { "Logger.Service.exe" }))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            // This project's settings, on TCP ports of its own: the service of the other tests may still hold theirs.
            File.WriteAllText(Path.Combine(dir, "Logger.Service.exe.config"),
                File.ReadAllText("Logger.Tests.dll.config").Replace("18808", "18809").Replace("18090", "18091"));

            var startInfo = new ProcessStartInfo(host, arguments) { WorkingDirectory = dir, UseShellExecute = false };
            startInfo.EnvironmentVariables["SharpLoggerPort"] = Constants.UdpLoggerListeningPort.ToString();
            var process = Process.Start(startInfo);
            try
            {
                var message = "from another program " + Guid.NewGuid();
                var client = new LogClient(ServiceFixture.Uri.Replace("18808", "18809"), Constants.UdpLoggerListeningPort);
                var criteria = new SearchCriteria { Severity = SeverityLevels.All, Message = message };
                var found = client.SelectAsync(criteria).Result;
                for (int i = 0; i < 120 && (found == null || found.Count == 0); i++)
                {
                    Log.LogInformation("ProgramTests", message);
                    Thread.Sleep(250);
                    found = client.SelectAsync(criteria).Result;
                }

                Assert.Equal("ProgramTests", found.First().Source);
            }
            finally
            {
                // mono-service runs the service in the background and writes its process id to the lock file.
                var lockFile = Path.Combine(dir, "logger.lock");
                for (int i = 0; i < 50 && host == "mono-service" && !File.Exists(lockFile); i++)
                    Thread.Sleep(100);
                if (File.Exists(lockFile))
                    process = Process.GetProcessById(int.Parse(File.ReadAllText(lockFile).Trim()));
                process.Kill();
                process.WaitForExit();
                // WaitForExit returns at once for a process that is not a child (mono-service's): wait until its UDP port is free.
                for (int i = 0; i < 100 && !process.HasExited; i++)
                    Thread.Sleep(100);
                Directory.Delete(dir, true);
            }
        }
    }
}
