using System;
using System.IO;
using System.Threading;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.Patroller.v201309;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Time;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using PatrollerStandIn;
using Xunit;

namespace PlateReaderServices.Tests
{
    /// <summary>
    /// The plate reader with the Patroller (mobile) extension: its IPlateReaderService on net.tcp 4545, the
    /// calibration service (4546 under Mono, see App.config), discovery on UDP 15001.
    /// </summary>
    public class PatrollerPlateReader : RunningPlateReader
    {
        public PatrollerPlateReader()
            : base(SharpExtensions.PatrollerExtensionAuto.Guid, "<Settings><DiscoveryPort>15001</DiscoveryPort></Settings>")
        {
        }
    }

    public class PatrollerTests : IClassFixture<PatrollerPlateReader>
    {
        /// <summary>
        /// The stand-in vehicle connects in a session, receives the unit's reads through its callback,
        /// sends a camera calibration, and records a camera's frames to a folder.
        /// </summary>
        [Fact]
        public void AVehicleConnectsReceivesReadsCalibratesAndRecords()
        {
            using (var vehicle = new VehicleClient())
            {
                vehicle.Connect("net.tcp://localhost:4545/PlateReader/", "vehicle-1", 0);
                Assert.True(vehicle.Unit.GetConnected());

                Assert.True(vehicle.Reads.TryTake(out var read, TimeSpan.FromSeconds(30)));
                Assert.False(string.IsNullOrEmpty(read.LprRead));

                VehicleClient.Calibrate("net.tcp://localhost:4546/CalibrationService/", 1, "CAM-1", new byte[] { 1, 2, 3 });

                var camera = vehicle.Unit.GetLprCameraNames()[0];
                var movie = Path.Combine(Path.GetTempPath(), "recording-" + Guid.NewGuid().ToString("N"));
                Assert.True(vehicle.Unit.StartRecording(camera, movie));
                var deadline = DateTime.UtcNow.AddSeconds(10);
                while (!(Directory.Exists(movie) && Directory.GetFiles(movie, "*.jpg").Length > 0) && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(100);
                }

                Assert.True(vehicle.Unit.EndRecording(camera));
                Assert.NotEmpty(Directory.GetFiles(movie, "*.jpg"));
            }
        }

        /// <summary>
        /// The extension's SNTP client reads the vehicle's SNTP service ten times and, the clocks
        /// agreeing within 100 ms, declares the unit's clock synchronized. (The started program skips this on a
        /// workstation, whose HAL can't set the clock, and declares the clock synchronized at once.)
        /// </summary>
        [Fact]
        public void TheSntpClientSynchronizesWithTheVehiclesSntpService()
        {
            using (var host = SntpServer.Host(18123))
            using (var client = new PatrollerSntpClient(null))
            {
                ClockSynchronization.Instance.IsClockSynchronized = false;
                client.Initialize("127.0.0.1", 18123);
                var deadline = DateTime.UtcNow.AddSeconds(20);
                while (!ClockSynchronization.Instance.IsClockSynchronized && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(100);
                }

                client.Stop();
                Assert.True(ClockSynchronization.Instance.IsClockSynchronized);
            }
        }
    }
}
