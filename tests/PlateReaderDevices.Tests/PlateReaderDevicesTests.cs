using System;
using System.IO;
using System.Linq;
using System.Threading;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader;
using QualaZo.Common.Objects.PlateReader.Interface;
using Xunit;

namespace PlateReaderDevices.Tests
{
    /// <summary>
    /// The started plate reader's devices: relays, inputs and LEDs on the emulated HAL, the GPS on its serial
    /// port, password recovery by plate and by reset button, the LPR camera's performance figures and its verbose log.
    /// </summary>
    public class PlateReaderDevicesTests : IClassFixture<PlateReaderFixture>
    {
        private readonly PlateReaderFixture m_fixture;

        public PlateReaderDevicesTests(PlateReaderFixture fixture)
        {
            m_fixture = fixture;
        }

        [Fact]
        public void RelaysInputsAndLedsGoThroughTheHal()
        {
            var reader = m_fixture.Manager.PlateReader;
            var hal = PlateReaderFixture.Hal;

            // The relays are the HAL's; setting one by name switches it.
            Assert.Equal(new[] { "1", "2", "3", "4" }, reader.OutputNames);
            reader.SetOutputState("3", OutputState.On);
            Assert.True(hal.GetRelay(2));
            Assert.Equal(OutputState.On, reader.GetOutputState("3"));
            reader.SetOutputState("3", OutputState.Off);
            Assert.False(hal.GetRelay(2));

            // An input raised on the HAL is polled and reported by its 1-based number.
            var raised = 0;
            reader.InputPinStateChanged += (sender, e) =>
            {
                if (e.Number == 4 && e.State)
                {
                    raised++;
                }
            };
            hal.SetInputState(3, true);
            Assert.True(PlateReaderFixture.WaitUntil(() => raised == 1, 5));
            Assert.True(reader.GetInputPinState(4));
            Assert.True(reader.GetInputPinDictionary()["D"]);
            hal.SetInputState(3, false);
            Assert.True(PlateReaderFixture.WaitUntil(() => !reader.GetInputPinState(4), 5));

            // The status LED shows the running plate reader; the focus LED is off.
            Assert.True(hal.StatusPlatereader);
            Assert.False(hal.GetStatusLedFocusMode());
        }

        [Fact]
        public void TheGpsPositionReachesTheReadsAndAsksForTimeSync()
        {
            var reader = m_fixture.Manager.PlateReader;
            reader.SynchronizeTimeWithGps = true;

            m_fixture.SendGps("$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47");

            Assert.True(PlateReaderFixture.WaitUntil(() => reader.CurrentGpsCoords != null));
            var position = reader.CurrentGpsCoords;
            Assert.Equal(48.1173, position.Location.Y, 4);
            Assert.Equal(11.516667, position.Location.X, 4);
            Assert.Equal(8, position.Satellites);

            // Every read from now on carries the position.
            double latitude = 0, longitude = 0;
            m_fixture.Manager.AsyncBestPlateChanged += plate =>
            {
                latitude = plate.LatitudeY;
                longitude = plate.LongitudeX;
            };
            Assert.True(PlateReaderFixture.WaitUntil(() => latitude != 0));
            Assert.Equal(48.1173, latitude, 4);
            Assert.Equal(11.516667, longitude, 4);

            // A fix with 4 satellites or more sets the clock, which this workstation platform refuses.
            Assert.Contains("Local clock synchronization skipped on this platform.", m_fixture.Log);
        }

        [Fact]
        public void PasswordRecoveryByPlateAndByResetButton()
        {
            var manager = m_fixture.Manager;
            var reader = manager.PlateReader;

            // The recovery plate is found among the reads (one character may differ).
            string read = null;
            manager.AsyncBestPlateChanged += plate => read = read ?? plate.LprRead;
            Assert.True(PlateReaderFixture.WaitUntil(() => read != null));
            var plateReceived = false;
            manager.RecoveryBestPlateReceived += (sender, e) => plateReceived = true;
            reader.RecoveryPlateNumber = read.Substring(0, read.Length - 1);
            Assert.True(PlateReaderFixture.WaitUntil(() => plateReceived));
            // Cleared once the event has been raised.
            Assert.True(PlateReaderFixture.WaitUntil(() => reader.RecoveryPlateNumber == null, 5));

            // The reset button pressed on the HAL while it is watched.
            var buttonTriggered = false;
            manager.RecoveryResetButtonTriggered += (sender, e) => buttonTriggered = true;
            reader.RecoveryResetButton = true;
            PlateReaderFixture.Hal.SetResetButtonState(true);
            try
            {
                Assert.True(PlateReaderFixture.WaitUntil(() => buttonTriggered, 5));
                Assert.True(PlateReaderFixture.WaitUntil(() => !reader.RecoveryResetButton, 5));
            }
            finally
            {
                PlateReaderFixture.Hal.SetResetButtonState(false);
            }
        }

        [Fact]
        public void ZoomAndFocusWithAZeroTimeoutEndsAtOnce()
        {
            m_fixture.Manager.PlateReader.BeginZoomAndFocus("Lpr Camera", TimeSpan.Zero);

            Assert.True(PlateReaderFixture.WaitUntil(() => m_fixture.Log.Contains("Lpr Camera : Zoom and focus timed out."), 5));
            Assert.True(PlateReaderFixture.WaitUntil(() => !PlateReaderFixture.Hal.GetStatusLedFocusMode(), 5));
        }

        [Fact]
        public void TheLprCameraMeasuresItsRates()
        {
            var reader = m_fixture.Manager.PlateReader;

            // Rates are computed every 50 analysed frames (5 images a second in SIMPATH).
            Assert.True(PlateReaderFixture.WaitUntil(() => reader.GetRate("Lpr Camera", RateType.Attempted) > 0, 60));
            Assert.True(PlateReaderFixture.WaitUntil(() => reader.GetRate("Lpr Camera", RateType.Read) > 0, 60));
            Assert.True(reader.GetRate("Lpr Camera", RateType.Frame) > 0);

            // It also counts into the performance counters (the category the fixture made).
            Assert.True(m_fixture.Manager.SetupBestPlatePerSecondCounter() > 0);
            Assert.True(PlateReaderPerformanceCounterFactory.GetFpsCounter(false, "Lpr Camera").RawValue > 0);
        }

        [Fact]
        public void TheVerboseLprLoggerRecordsOnlyWhileItsSourceIsActive()
        {
            // The source registered active at the start: CameraGroup records each frame it hands to the engine.
            Assert.True(PlateReaderFixture.WaitUntil(() => LastBeginLpr("Active") != null, 30));

            // Switched off as the log viewer does it (Log.UpdateSource): nothing more is recorded.
            Log.UpdateSource(VerboseSource, TimeSpan.MinValue);
            string last;
            try
            {
                Thread.Sleep(3000);
                last = LastBeginLpr("Off");
                Thread.Sleep(2000);
                Assert.Equal(last, LastBeginLpr("StillOff"));
            }
            finally
            {
                Log.UpdateSource(VerboseSource, TimeSpan.MaxValue);
            }

            // Active again: it records again.
            Thread.Sleep(3000);
            Assert.NotEqual(last, LastBeginLpr("On"));
        }

        private const string VerboseSource = "Plate Reader (Verbose)";

        /// <summary>
        /// The program's backup of every low-overhead logger (as LprCamera's watchdog makes it), to
        /// "[message]Plate Reader (Verbose)LprCamera.log": its last "BeginLpr" entry.
        /// </summary>
        private static string LastBeginLpr(string message)
        {
            typeof(PlateReaderService).Assembly.GetType("Lantedor.LicensePlateManagement.PlateReader.LowOverheadLogger")
                .GetMethod("BackupAll").Invoke(null, new object[] { message });
            var file = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.log", SearchOption.AllDirectories)
                .FirstOrDefault(f => Path.GetFileName(f) == "[" + message + "]" + VerboseSource + "LprCamera.log");
            return file == null ? null : File.ReadAllLines(file).LastOrDefault(line => line.Contains("BeginLpr"));
        }
    }
}
