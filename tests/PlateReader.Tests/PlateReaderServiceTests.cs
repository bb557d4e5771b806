using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.PlateReader;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal;
using Lantedor.LicensePlateManagement.PlateReader.Certificate;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.Sharp.Hal.Factory;
using Sharp.Hal.Emulator;
using Xunit;

namespace PlateReader.Tests
{
    public class PlateReaderServiceTests
    {
        /// <summary>
        /// The service's start (StartService, as OnStart queues it) with the shipped Hardware.config,
        /// User.config and simulated images, on the emulated HAL, reaches READY; StopService ends it.
        /// On a workstation the service selects the HAL emulator (063), which then serves the web API.
        /// </summary>
        [Fact]
        public void TheServiceStartsWithTheShippedConfigurationAndStops()
        {
            // The simulated cameras read <first fixed drive>/SIMPATH/simpath.json; it points at the
            // shipped images beside the program (working directory).
            var simPath = Path.Combine(HardwareAbstractionHelper.GetFirstFixedDrive(), "SIMPATH");
            Directory.CreateDirectory(simPath);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SIMPATH", "simpath.json"), Path.Combine(simPath, "simpath.json"), true);

            // The web host listens on 80/443 by default; ports above 1024 let the test run without root.
            WebAppConfig.SetPortAndScheme(18080, 18443);

            // Every log entry is also written to the console.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                var service = new PlateReaderService(false, new FileSystem(), new CertificateManager());
                service.StartService();
                Assert.Contains("PlateReader is READY", output.ToString());

                // A relay that the HAL the service selected reports closed shows in the web API's outputs.
                HalClientFactory.Create().SetRelay(2, true);
                using (var web = new WebClient())
                {
                    Assert.Contains("\"3\":true", web.DownloadString("http://localhost:18080/api/portal/outputs"));
                }

                var exited = Task.Run(() => service.WaitForExit());
                service.StopService();
                Assert.True(exited.Wait(TimeSpan.FromSeconds(30)));
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
