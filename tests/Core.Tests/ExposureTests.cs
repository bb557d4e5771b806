using System;
using EvoInterfaceControl.ContextControl.AutoExposure;
using Lantedor.CameraExposureUtilities;
using Xunit;

namespace Core.Tests
{
    public class ExposureTests
    {
        [Fact]
        public void BuildStepsExposureThenGain()
        {
            var min = new ExposureAndGain(TimeSpan.FromMilliseconds(1), Gain.FromDecibels(0));
            var max = new ExposureAndGain(TimeSpan.FromMilliseconds(4), Gain.FromFactor(4));

            var levels = ExposureLevelsBuilder.Build(min, max, 2.0);

            // 1 ms -> 2 ms -> 4 ms at gain 1, then gain 2 and 4 at 4 ms.
            Assert.Equal(5, levels.Length);
            Assert.Equal(TimeSpan.FromMilliseconds(2), levels[1].ExposureTime);
            Assert.Equal(TimeSpan.FromMilliseconds(4), levels[2].ExposureTime);
            Assert.Equal(2.0, levels[3].Gain.ScaleFactor, 6);
            Assert.Equal(4.0, levels[4].Gain.ScaleFactor, 6);
        }
    }
}

namespace Core.Tests
{
    public class ExposureErrorTests
    {
        [Fact]
        public void BuildRefusesDecreasingBoundaries()
        {
            var high = new ExposureAndGain(TimeSpan.FromMilliseconds(4), Gain.UnitGain);
            var low = new ExposureAndGain(TimeSpan.FromMilliseconds(1), Gain.UnitGain);

            Assert.Throws<Exception>(() => ExposureLevelsBuilder.Build(new[] { high, low }, 2.0));
        }
    }
}
