using System.Net;
using Lantedor.Sharp.Hal.Factory;
using PlateReaderTesting;
using Xunit;

namespace PlateReader.Tests
{
    public class PlateReaderServiceTests
    {
        /// <summary>
        /// The service's start (StartService, as OnStart queues it) with the shipped Hardware.config,
        /// User.config and simulated images, on the emulated HAL, reaches READY; StopService ends it.
        /// On a workstation the service selects the HAL emulator (Sharp.Hal.Emulator), which then serves the web API.
        /// </summary>
        [Fact]
        public void TheServiceStartsWithTheShippedConfigurationAndStops()
        {
            using (var program = new PlateReaderProgram())
            {
                program.Start(18080, 18443);
                Assert.Contains("PlateReader is READY", program.Log);

                // A relay that the HAL the service selected reports closed shows in the web API's outputs.
                HalClientFactory.Create().SetRelay(2, true);
                using (var web = new WebClient())
                {
                    Assert.Contains("\"3\":true", web.DownloadString("http://localhost:18080/api/portal/outputs"));
                }

                Assert.True(program.Stop());
            }
        }
    }
}
