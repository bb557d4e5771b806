using System;
using System.Collections.Concurrent;
using Lantedor.LicensePlateManagement.PlateReader;
using Lantedor.LicensePlateManagement.PlateReader.Gps;
using Lantedor.LicensePlateManagement.PlateReader.HardwareServices;
using QualaZo.Common.Objects.PlateReader.Interface;
using Xunit;

namespace PlateReaderDevices.Tests
{
    /// <summary>
    /// The rules the GPS and recovery jobs rest on: sentences cut across serial reads, the RMC fix (southern and
    /// western hemispheres, knots, its date), the input pin states an image carries, and the recovery plate's
    /// tolerance of one misread character.
    /// </summary>
    public class DeviceRulesTests
    {
        [Fact]
        public void GpsSentencesSplitAcrossReadsAreJoinedAndOnlyFixesAreParsed()
        {
            var sentences = new BlockingCollection<string>();
            using (var filter = new SerialFilter { CallbackGps = sentences.Add, ExceptionCallbackGps = (e, count) => { } })
            {
                filter.Enqueue("*2E\r\n$GPRMC,225446,A,4916.45,S,12311.");
                filter.Enqueue("12,W,000.5,054.7,191194,020.3,E*68\r\n$GPGSV,1,1,00*79\r\n");
                filter.Enqueue("$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47\r\n");

                Assert.True(sentences.TryTake(out var rmc, 5000));
                Assert.True(sentences.TryTake(out var gga, 5000));
                Assert.False(sentences.TryTake(out _, 500));
                Assert.StartsWith("$GPGGA,", gga);

                var fix = GpsEventArgs.Build(rmc);
                Assert.Equal(GpsMessageType.RMC, fix.GpsMessageType);
                Assert.Equal(-49.274167, fix.Latitude, 5);
                Assert.Equal(-123.185333, fix.Longitude, 5);
                Assert.Equal(0.926, fix.Speed.Value, 3);
                Assert.Equal(54.7, fix.Heading.Value, 3);
            }
        }

        [Fact]
        public void AnRmcFixTakesTheDayOfItsDateField()
        {
            var fix = GpsEventArgs.Build("$GPRMC,225446,A,4916.45,S,12311.12,W,000.5,054.7,191194,020.3,E*68");
            Assert.Equal(new DateTime(1994, 11, 19, 22, 54, 46), fix.Timestamp);
        }

        [Fact]
        public void AnImageCarriesThePinStatesInEffectWhenItWasTaken()
        {
            var history = new InputPinStateHistoryHolder(null);
            history.SetInputPinNames(new[] { "A", "B" });
            history.RememberPinStates(new ImageStamp(DateTime.UtcNow, TimeSpan.FromMilliseconds(1000), 0, true), new[] { false, false });
            history.RememberPinStates(new ImageStamp(DateTime.UtcNow, TimeSpan.FromMilliseconds(1100), 0, true), new[] { true, false });

            // Taken 10 ms before input A went on.
            var states = history.GetStatesAtPreviousTime(new ImageStamp(DateTime.UtcNow, TimeSpan.FromMilliseconds(1090), 0, true));
            Assert.False(states["A"]);
        }

        [Fact]
        public void TheRecoveryPlateMatchesAReadWithAtMostOneDifference()
        {
            var watcher = new RecoveryPlateWatcher { RecoveryPlateNumber = "ABC123" };
            var received = 0;
            watcher.RecoveryPlateReceived += () => received++;

            watcher.OnPlateRead("AC123");    // one character missing
            watcher.OnPlateRead("ABC1234");  // one character added
            watcher.OnPlateRead("ABX124");   // two characters misread
            watcher.OnPlateRead("ABC12345"); // two characters added
            watcher.OnPlateRead(null);

            Assert.Equal(2, received);
        }
    }
}
