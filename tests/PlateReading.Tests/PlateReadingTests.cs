using System;
using System.Linq;
using System.Threading;
using Lantedor.Geometry;
using Xunit;

namespace PlateReading.Tests
{
    /// <summary>
    /// Plates read from the simulated cameras of the started program.
    /// </summary>
    public class PlateReadingTests : IClassFixture<RunningPlateReader>
    {
        private readonly RunningPlateReader m_reader;

        public PlateReadingTests(RunningPlateReader reader)
        {
            m_reader = reader;
        }

        /// <summary>
        /// Frames of the images with sidecars reach the engine through the cameras and their context
        /// association; each best read is logged and stored with its time; the image without a sidecar gives none.
        /// </summary>
        [Fact]
        public void TheSidecarTextsAreReadIntoTheLogAndTheStoreAndTheOtherImageGivesNone()
        {
            Assert.Contains("Read ABC123 at " + DateTime.Now.Year, m_reader.Log);
            Assert.Contains("Read XYZ789 at " + DateTime.Now.Year, m_reader.Log);
            Assert.DoesNotContain("Unexpected imageAssociationQuality", m_reader.Log);
            Assert.Equal(new[] { "ABC123", "XYZ789" }, RunningPlateReader.StoredReads().Distinct().OrderBy(r => r));
        }

        /// <summary>
        /// The LPR camera's auto exposure is the one its exposure file (Config/AutoExposure/VScanLpr.xml) names,
        /// started from the default exposure settings of User.config.
        /// </summary>
        [Fact]
        public void TheLprCameraRunsTheAutoExposureOfItsExposureFile()
        {
            Assert.DoesNotContain("Cannot find file VScanLpr", m_reader.Log);
            Assert.Contains("AutoExposure for Lpr Camera initialized with QualityBased", m_reader.Log);
            Assert.DoesNotContain("Error when sending to auto-exposure", m_reader.Log);
        }

        /// <summary>
        /// Single mode: input A going on triggers a read window whose best read is raised; reads then stop
        /// (only trigger windows count from the first trigger on).
        /// </summary>
        [Fact]
        public void InSingleModeAnInputTriggersARead()
        {
            Restart("Single");
            RunningPlateReader.Hal.SetInputState(0, false);
            Thread.Sleep(500);
            var trigger = DateTime.UtcNow;
            RunningPlateReader.Hal.SetInputState(0, true);
            Assert.True(RunningPlateReader.WaitUntil(() => m_reader.ReadsSince(trigger).Any(), 30));
            Thread.Sleep(2000);
            var quiet = DateTime.UtcNow;
            Thread.Sleep(2000);
            RunningPlateReader.Hal.SetInputState(0, false);

            Assert.Contains("Trigger single read on camera Lpr Camera", m_reader.Log);
            Assert.Contains(m_reader.ReadsSince(trigger).Last(), new[] { "ABC123", "XYZ789" });
            Assert.Empty(m_reader.ReadsSince(quiet));
        }

        /// <summary>
        /// Conditional mode: reads are raised only while input B is on.
        /// </summary>
        [Fact]
        public void InConditionalModeReadsFlowOnlyWhileTheInputIsOn()
        {
            RunningPlateReader.Hal.SetInputState(1, false);
            Restart("Conditional");
            // Reads the previous reader had queued may still be raised: wait for a quiet second.
            Assert.True(RunningPlateReader.WaitUntil(() => m_reader.ReadsSince(DateTime.UtcNow.AddSeconds(-1)).Count == 0, 10));
            var off = DateTime.UtcNow;
            Thread.Sleep(2000);
            Assert.Empty(m_reader.ReadsSince(off));

            var on = DateTime.UtcNow;
            RunningPlateReader.Hal.SetInputState(1, true);
            Assert.True(RunningPlateReader.WaitUntil(() => m_reader.ReadsSince(on).Count >= 2, 10));
            RunningPlateReader.Hal.SetInputState(1, false);
        }

        /// <summary>
        /// A region of interest with a corner off the image is refused, and the LPR camera keeps the region it had.
        /// </summary>
        [Fact]
        public void ARefusedRegionOfInterestLeavesTheCamerasRegion()
        {
            var reader = m_reader.Manager.PlateReader;
            reader.GetRegionOfInterest("Lpr Camera", out var width, out var height);
            var wholeImage = new[] { new Point2D(0, 0), new Point2D(width, 0), new Point2D(width, height), new Point2D(0, height) };
            reader.SetRegionOfInterest("Lpr Camera", wholeImage, width, height);
            try
            {
                var offImage = new[] { new Point2D(0, 0), new Point2D(width + 10, 0), new Point2D(0, height) };
                Assert.ThrowsAny<ApplicationException>(() => reader.SetRegionOfInterest("Lpr Camera", offImage, width, height));
                Assert.Equal(4, reader.GetRegionOfInterest("Lpr Camera", out _, out _)?.Count);
            }
            finally
            {
                reader.SetRegionOfInterest("Lpr Camera", null, width, height);
            }
        }

        private void Restart(string readingMode)
        {
            RunningPlateReader.WriteUserConfiguration(readingMode);
            m_reader.Manager.RestartPlateReader();
            Assert.Contains($"Creating PlateReadCoordinator for reading mode '{readingMode}'", m_reader.Log.Substring(m_reader.Log.LastIndexOf("Restarting PlateReader", StringComparison.Ordinal)));
            Thread.Sleep(1000);
        }
    }
}
