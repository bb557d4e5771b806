using System.Diagnostics;

namespace QualaZo.Common.Objects.PlateReader.Interface
{
    /// <summary>
    /// Writable instances of the plate reader's performance counters: category "QualaZo.LprCamera",
    /// the category and counter names that the HAL service (MonitorHelper) reads back, one instance
    /// per camera plus "Total". A missing category makes PerformanceCounter throw
    /// InvalidOperationException, which the callers catch to disable monitoring.
    /// </summary>
    public static class PlateReaderPerformanceCounterFactory
    {
        public const string CategoryName = "QualaZo.LprCamera";
        public const string TotalInstanceName = "Total";

        private const string BestPlatePerSecondCounterName = "BestPlatePerSecond";
        private const string ExposureSetPerSecondCounterName = "ExposureSetPerSecond";
        private const string FpsCounterName = "FPS";
        private const string GrabbedImagePerSecondCounterName = "GrabbedImagePerSecond";
        private const string LiveReadPerSecondCounterName = "LiveReadPerSecond";
        private const string ProcessingStartedPerSecondCounterName = "ProcessingStartedPerSecond";
        private const string SyncsPerSecondCounterName = "SyncsPerSecond";

        private static readonly string[] s_counterNames =
        {
            BestPlatePerSecondCounterName, ExposureSetPerSecondCounterName, FpsCounterName, GrabbedImagePerSecondCounterName,
            LiveReadPerSecondCounterName, ProcessingStartedPerSecondCounterName, SyncsPerSecondCounterName
        };

        public static PerformanceCounter GetBestPlatePerSecondCounter(bool resetCounter, string instanceName = TotalInstanceName) =>
            GetCounter(BestPlatePerSecondCounterName, resetCounter, instanceName);

        public static PerformanceCounter GetExposureSetPerSecondCounter(bool resetCounter, string instanceName = TotalInstanceName) =>
            GetCounter(ExposureSetPerSecondCounterName, resetCounter, instanceName);

        public static PerformanceCounter GetFpsCounter(bool resetCounter, string instanceName = TotalInstanceName) =>
            GetCounter(FpsCounterName, resetCounter, instanceName);

        public static PerformanceCounter GetGrabbedImagePerSecondCounter(bool resetCounter, string instanceName = TotalInstanceName) =>
            GetCounter(GrabbedImagePerSecondCounterName, resetCounter, instanceName);

        public static PerformanceCounter GetLiveReadPerSecondCounter(bool resetCounter, string instanceName = TotalInstanceName) =>
            GetCounter(LiveReadPerSecondCounterName, resetCounter, instanceName);

        public static PerformanceCounter GetProcessingStartedPerSecondCounter(bool resetCounter, string instanceName = TotalInstanceName) =>
            GetCounter(ProcessingStartedPerSecondCounterName, resetCounter, instanceName);

        public static PerformanceCounter GetSyncsPerSecondCounter(bool resetCounter, string instanceName = TotalInstanceName) =>
            GetCounter(SyncsPerSecondCounterName, resetCounter, instanceName);

        /// <summary>
        /// True when the category and every counter of the plate reader exist on this machine.
        /// </summary>
        public static bool ValidatePerfCounterExists()
        {
            if (!PerformanceCounterCategory.Exists(CategoryName))
            {
                return false;
            }

            foreach (var counterName in s_counterNames)
            {
                if (!PerformanceCounterCategory.CounterExists(counterName, CategoryName))
                {
                    return false;
                }
            }

            return true;
        }

        private static PerformanceCounter GetCounter(string counterName, bool resetCounter, string instanceName)
        {
            var counter = new PerformanceCounter(CategoryName, counterName, instanceName ?? TotalInstanceName, false);
            if (resetCounter)
            {
                counter.RawValue = 0;
            }

            return counter;
        }
    }
}
