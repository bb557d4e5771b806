/*
 * Holds frame-rate figures as plain settable properties that the class never computes itself;
 * ResetFramesPerSecondCounters clears all five at once.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models
{
    /// <summary>
    /// Frame per second counter.
    /// </summary>
    internal class FramePerSecondCounter
    {
        public double AverageFps { get; set; }

        public long AverageFpsCounter { get; set; }

        public double CurrentFps { get; set; }

        public long RefreshFpsCounter { get; set; }

        public double SumOfFps { get; set; }

        public void ResetFramesPerSecondCounters()
        {
            // The running sum and both counters return to zero along with the two rates, so
            // nothing left over from before the reset remains.
            SumOfFps = 0;
            AverageFps = 0;
            CurrentFps = 0;
            AverageFpsCounter = 0;
            RefreshFpsCounter = 0;
        }
    }
}
