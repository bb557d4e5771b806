// Stand-in for the absent LPR engine (QualaZo.LPR.dll): the LPR scheduler of the analytic
// container. It keeps the engine settings per camera (regions of interest, exposure range,
// background subtraction), checks regions of interest, splits an image into two lanes, and reads a
// frame (plates through the PlateRecognizer, exposure figures through the ExposureEvaluator), on its
// agents for BeginLpr/EndLpr.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using QualaZo.LPR.Interface;

namespace QualaZo.LPR.Interop
{
    internal sealed class LprScheduler : ProcessingScheduler, ILprScheduler
    {
        private readonly Dictionary<int, NamedRegions> m_regions = new Dictionary<int, NamedRegions>();
        private readonly Dictionary<int, int[]> m_exposureRanges = new Dictionary<int, int[]>();

        /// <summary>
        /// The number of agents is the only argument, as for every scheduler of this assembly
        /// (ClassFactory&lt;IProcessingScheduler&gt; may pick any of them).
        /// </summary>
        public LprScheduler(int numberOfAgents) : base(numberOfAgents)
        {
        }

        /// <summary>Config scope of the container ("Plate", "Glare"...).</summary>
        public string ConfigScope { get; set; }

        public bool BackgroundSubtraction { get; set; }

        public string LogDirectory { get; set; }

        public string PlateReflectivity => ConfigScope ?? string.Empty;

        /// <summary>The stand-in reads exact texts: it never confuses similar plates.</summary>
        public bool SeverePlateSimilarity => false;

        /// <summary>The stand-in makes no OCR substitutions.</summary>
        public string[] AnsiOcrEquivalents => new string[0];

        public ILprResult BeginLpr(LprArguments lprArguments, AsyncCallback asyncCallback, object asyncState)
        {
            var result = new FrameLprResult(asyncState);
            Begin((job, agent) =>
            {
                result.Complete(Read(lprArguments));
                return result.ImageInfo;
            }, job => result.Cancel(), job => asyncCallback?.Invoke(result), asyncState);
            return result;
        }

        public ImageInfo EndLpr(ILprResult lprResult)
        {
            lprResult.AsyncWaitHandle.WaitOne();
            return lprResult.ImageInfo;
        }

        /// <summary>
        /// Reads the plates of a frame within the regions of interest of its camera.
        /// </summary>
        public ImageInfo Read(LprArguments lprArguments)
        {
            var start = DateTime.UtcNow;
            var imageInfo = PlateRecognizer.Instance.Recognize(lprArguments.LprImage, lprArguments.TimeStamp, lprArguments.TimeSpan, GetRegions(lprArguments.CameraId));
            ExposureEvaluator.Evaluate(lprArguments.LprImage, imageInfo);
            imageInfo.ProcessingTime = DateTime.UtcNow - start;
            return imageInfo;
        }

        public NamedRegions GetRegions(int cameraId)
        {
            lock (m_regions)
            {
                return m_regions.TryGetValue(cameraId, out var regions) ? regions : null;
            }
        }

        public bool IsRegionOfInterestValid(int imageWidth, int imageHeight, IEnumerable<Point> roiCoordinates)
        {
            var points = roiCoordinates?.ToList();
            if (points == null || points.Count < 3)
            {
                return false;
            }
            if (points.Any(p => p.X < 0 || p.Y < 0 || p.X > imageWidth || p.Y > imageHeight))
            {
                return false;
            }
            return Polygon.DoubleArea(points) != 0;
        }

        public void SetRegionOfInterest(int cameraId, IEnumerable<Point> roiCoordinates)
        {
            SetNamedRegionOfInterest(cameraId, new NamedRegions(roiCoordinates?.ToArray()));
        }

        public void SetNamedRegionOfInterest(int cameraId, NamedRegions regions)
        {
            lock (m_regions)
            {
                m_regions[cameraId] = regions == null ? null : new NamedRegions(regions);
            }
        }

        /// <summary>
        /// Splits the region of interest (the whole image when none) along the separator line
        /// running from SeparatorTopPosition to SeparatorBottomPosition (fractions of the width).
        /// </summary>
        public NamedRegions DualLaneRegions(DualLaneOptions options, IEnumerable<Point> roiCoordinates, int imageWidth, int imageHeight)
        {
            var bounds = roiCoordinates?.ToList();
            int left = 0, top = 0, right = imageWidth, bottom = imageHeight;
            if (bounds != null && bounds.Count >= 3)
            {
                left = bounds.Min(p => p.X);
                right = bounds.Max(p => p.X);
                top = bounds.Min(p => p.Y);
                bottom = bounds.Max(p => p.Y);
            }
            int separatorTop = (int)Math.Round(options.SeparatorTopPosition * imageWidth);
            int separatorBottom = (int)Math.Round(options.SeparatorBottomPosition * imageWidth);
            var regions = new NamedRegions();
            regions.SetNamedRegion(options.LeftLaneName, new[]
            {
                new Point(left, top), new Point(separatorTop, top), new Point(separatorBottom, bottom), new Point(left, bottom)
            });
            regions.SetNamedRegion(options.RightLaneName, new[]
            {
                new Point(separatorTop, top), new Point(right, top), new Point(right, bottom), new Point(separatorBottom, bottom)
            });
            return regions;
        }

        public void SetParkingApplication()
        {
            throw new NotSupportedException("The LPR stand-in has no parking settings.");
        }

        public void SetExpositionParameters(int cameraId, int minExposureIndex, int maxExposureIndex)
        {
            lock (m_exposureRanges)
            {
                m_exposureRanges[cameraId] = new[] { minExposureIndex, maxExposureIndex };
            }
        }
    }

    /// <summary>
    /// Result of the reading of one frame.
    /// </summary>
    internal sealed class FrameLprResult : SchedulerResult<ImageInfo>, ILprResult
    {
        public FrameLprResult(object asyncState) : base(asyncState, null)
        {
        }

        public ImageInfo ImageInfo => Value;
    }

    /// <summary>
    /// Result of one job of a scheduler (a frame's reading, an analytic): its state and, once processed, its value.
    /// </summary>
    internal abstract class SchedulerResult<T> : IAsyncResult, IDisposable
    {
        private readonly ManualResetEvent m_done = new ManualResetEvent(false);

        protected SchedulerResult(object asyncState, T notProcessed)
        {
            AsyncState = asyncState;
            State = ProcessResultState.WaitingInQueue;
            Value = notProcessed;
        }

        public ProcessResultState State { get; private set; }

        protected T Value { get; private set; }

        public object AsyncState { get; }

        public WaitHandle AsyncWaitHandle => m_done;

        public bool CompletedSynchronously => false;

        public bool IsCompleted => State == ProcessResultState.ProcessingCompleted || State == ProcessResultState.CancelledInQueue;

        public void Complete(T value)
        {
            Value = value;
            State = ProcessResultState.ProcessingCompleted;
            m_done.Set();
        }

        public void Cancel()
        {
            State = ProcessResultState.CancelledInQueue;
            m_done.Set();
        }

        public void Dispose()
        {
            // The wait handle stays open: the result is read by several listeners after its event, and EndAnalytic
            // may read it after its callback.
        }
    }
}
