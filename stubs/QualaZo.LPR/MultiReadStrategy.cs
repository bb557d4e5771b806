// Stand-in for the absent LPR engine (QualaZo.LPR.dll): the read strategy of one launcher. Without
// triggers, each plate text read is a vehicle, followed over the frames in order; the vehicle ends
// at the first frame that no longer shows its plate, and its best read (highest confidence) is
// raised then. Once TriggerEvent has been called, only reads inside a trigger's read window count:
// the window's best read is raised at the first frame past the window, or, with no read, a no-plate
// read (empty text, the trigger's context) at the first frame past the no-plate time. A frame is
// relinquished when no vehicle or window holds it any more.
using System;
using System.Collections.Generic;
using System.Linq;
using QualaZo.Common.Utilities.Calibration.Interface;
using QualaZo.Common.Utilities.Geometry;
using QualaZo.LPR.Interface;
using QualaZo.LPR.Interface.ReadStrategy;
using QualaZo.LPR.Interface.ReadStrategy.SpeedEstimation;

namespace QualaZo.LPR.Interop
{
    internal sealed class MultiReadStrategy : IMultiReadStrategy
    {
        /// <summary>Vehicles (or trigger windows) followed at once; each holds one frame.</summary>
        private const int MaxVehicles = 2;

        private readonly IReadOnlyList<string> m_analyticKeys;
        private readonly Action<VehicleAnalyticsEventArgs> m_raiseVehicle;
        private readonly Action<object> m_relinquish;
        private readonly object m_lock = new object();
        private readonly List<Vehicle> m_vehicles = new List<Vehicle>();
        private readonly List<TriggerWindow> m_windows = new List<TriggerWindow>();
        private readonly Dictionary<object, int> m_holds = new Dictionary<object, int>();
        private bool m_triggered;
        private string[] m_regionNames;

        public MultiReadStrategy(string cameraName, IReadOnlyList<string> analyticKeys, Action<VehicleAnalyticsEventArgs> raiseVehicle, Action<object> relinquish)
        {
            CameraName = cameraName;
            m_analyticKeys = analyticKeys ?? new string[0];
            m_raiseVehicle = raiseVehicle;
            m_relinquish = relinquish;
        }

        // Raised by the engine's own strategy objects; the launcher raises VehicleAnalyticsDone instead.
#pragma warning disable 67
        public event EventHandler<BestReadEventArgs> PlateChanged;
        public event EventHandler<OutOfStrategyEventArgs> PlateOutOfQueue;
#pragma warning restore 67

        public int QueueSize => MaxVehicles;

        public string CameraName { get; set; }

        public float FpsLimit => 0;

        public int HeldFrameCount
        {
            get { lock (m_lock) { return m_holds.Count; } }
        }

        public ICalibrationContext CalibrationContext { get; private set; }

        public Point3d CameraPosition { get; private set; }

        public void SetRegions(string[] strategyNames)
        {
            m_regionNames = strategyNames;
        }

        public void ConfigurePlateDistanceCalculation(ICalibrationContext calibrationContext, Point3d cameraPosition,
            double cameraPanAngle, double cameraTiltAngle, double cameraRollAngle)
        {
            CalibrationContext = calibrationContext;
            CameraPosition = cameraPosition;
        }

        /// <summary>The stand-in estimates no speed.</summary>
        public ISpeedEstimatorController GetSpeedEstimatorController()
        {
            return null;
        }

        public void TriggerEvent(DateTime triggerTimeStamp, TriggerConfiguration triggerConfiguration, object context)
        {
            var trigger = triggerTimeStamp.ToUniversalTime();
            lock (m_lock)
            {
                m_triggered = true;
                m_windows.Add(new TriggerWindow
                {
                    Start = trigger + triggerConfiguration.TriggerEventToStartOfReadWindowTimeSpan,
                    End = trigger + triggerConfiguration.TriggerEventToStartOfReadWindowTimeSpan + triggerConfiguration.ReadWindowDuration,
                    NoPlate = trigger + triggerConfiguration.TriggerEventToNoPlateEventTimeSpan,
                    Context = context,
                });
            }
        }

        public bool IsInQueue(object asyncState)
        {
            lock (m_lock)
            {
                return m_holds.ContainsKey(asyncState);
            }
        }

        public void EmptyQueue()
        {
            List<object> released;
            lock (m_lock)
            {
                released = m_holds.Keys.ToList();
                m_holds.Clear();
                m_vehicles.Clear();
                m_windows.Clear();
            }
            released.ForEach(m_relinquish);
        }

        /// <summary>
        /// Takes the reads of the next frame, in frame order.
        /// </summary>
        public void AddFrame(ImageInfo imageInfo, DateTime frameTime, object asyncState)
        {
            var events = new List<VehicleAnalyticsEventArgs>();
            var released = new List<object>();
            var plates = imageInfo.PlateInfos
                .Where(p => !string.IsNullOrEmpty(p.NoNonCharacterAnsiRead))
                .Where(p => m_regionNames == null || m_regionNames.Length == 0 || string.IsNullOrEmpty(p.RegionOfInterest) || m_regionNames.Contains(p.RegionOfInterest))
                .ToList();
            lock (m_lock)
            {
                Hold(asyncState);
                if (m_triggered)
                {
                    AddTriggeredFrame(plates, frameTime.ToUniversalTime(), asyncState, events, released);
                }
                else
                {
                    AddContinuousFrame(plates, asyncState, events, released);
                }
                Release(asyncState, released);
            }

            // Listeners run outside the lock, each read before the frames it holds are relinquished.
            events.ForEach(m_raiseVehicle);
            released.ForEach(m_relinquish);
        }

        private void AddContinuousFrame(List<PlateInfo> plates, object asyncState, List<VehicleAnalyticsEventArgs> events, List<object> released)
        {
            foreach (var vehicle in m_vehicles.Where(v => plates.All(p => p.NoNonCharacterAnsiRead != v.Text)).ToList())
            {
                m_vehicles.Remove(vehicle);
                events.Add(CreateEvent(vehicle.Best, vehicle.AsyncState, vehicle.Reads));
                Release(vehicle.AsyncState, released);
            }

            foreach (var plate in plates)
            {
                var vehicle = m_vehicles.FirstOrDefault(v => v.Text == plate.NoNonCharacterAnsiRead);
                if (vehicle == null)
                {
                    if (m_vehicles.Count >= MaxVehicles)
                    {
                        var oldest = m_vehicles[0];
                        m_vehicles.RemoveAt(0);
                        events.Add(CreateEvent(oldest.Best, oldest.AsyncState, oldest.Reads));
                        Release(oldest.AsyncState, released);
                    }
                    vehicle = new Vehicle { Text = plate.NoNonCharacterAnsiRead };
                    m_vehicles.Add(vehicle);
                }
                vehicle.Reads++;
                if (vehicle.Best == null || plate.ConfidenceScore > vehicle.Best.ConfidenceScore)
                {
                    Hold(asyncState);
                    if (vehicle.Best != null)
                    {
                        Release(vehicle.AsyncState, released);
                    }
                    vehicle.Best = plate;
                    vehicle.AsyncState = asyncState;
                }
            }
        }

        private void AddTriggeredFrame(List<PlateInfo> plates, DateTime frameTime, object asyncState, List<VehicleAnalyticsEventArgs> events, List<object> released)
        {
            foreach (var window in m_windows.ToList())
            {
                if (window.Best != null && frameTime > window.End)
                {
                    m_windows.Remove(window);
                    window.Best.TriggerContext = window.Context;
                    events.Add(CreateEvent(window.Best, window.AsyncState, window.Reads));
                    Release(window.AsyncState, released);
                }
                else if (window.Best == null && frameTime > window.End && frameTime >= window.NoPlate)
                {
                    m_windows.Remove(window);
                    var noPlate = new PlateInfo(string.Empty, string.Empty, new float[0])
                    {
                        TimeStamp = frameTime,
                        TriggerContext = window.Context,
                        FakePlateInfo = true,
                    };
                    events.Add(CreateEvent(noPlate, asyncState, 0));
                }
                else if (frameTime >= window.Start && frameTime <= window.End)
                {
                    foreach (var plate in plates)
                    {
                        window.Reads++;
                        if (window.Best == null || plate.ConfidenceScore > window.Best.ConfidenceScore)
                        {
                            Hold(asyncState);
                            if (window.Best != null)
                            {
                                Release(window.AsyncState, released);
                            }
                            window.Best = plate;
                            window.AsyncState = asyncState;
                        }
                    }
                }
            }
        }

        private VehicleAnalyticsEventArgs CreateEvent(PlateInfo best, object asyncState, int reads)
        {
            best.PlateRaisedAnEvent = true;
            best.NumberOfSamePlates = Math.Max(1, reads);
            // The stand-in runs no state or vehicle class analytic: their values are unknown.
            var customFields = m_analyticKeys.ToDictionary(k => k, k => CustomField.UnknownCustomField);
            return new VehicleAnalyticsEventArgs { BestPlateInfo = best, AsyncState = asyncState, CustomFields = customFields };
        }

        private void Hold(object asyncState)
        {
            m_holds.TryGetValue(asyncState, out var count);
            m_holds[asyncState] = count + 1;
        }

        private void Release(object asyncState, List<object> released)
        {
            if (!m_holds.TryGetValue(asyncState, out var count))
            {
                return;
            }
            if (count <= 1)
            {
                m_holds.Remove(asyncState);
                released.Add(asyncState);
            }
            else
            {
                m_holds[asyncState] = count - 1;
            }
        }

        public void Init(StrategyType pStrategy, string[] pAnsiOcrEquivalents, bool pSeverePlateSimilarity, string cameraName)
        {
            throw new NotSupportedException("The launcher sets up the stand-in's read strategy.");
        }

        public void Init(StrategyType pStrategy, string[] pAnsiOcrEquivalents, bool pSeverePlateSimilarity)
        {
            throw new NotSupportedException("The launcher sets up the stand-in's read strategy.");
        }

        public void CloseAllForms(bool definitive)
        {
            // The stand-in opens no forms.
        }

        public void ConfigureRelativeMotion(CameraOrientation cameraOrientation, IPlateInfoAssociatedImageFetcher imageFetcher)
        {
            throw new NotSupportedException("The launcher takes the relative motion settings.");
        }

        public void ConfigureSpeedEstimation(SpeedEstimationInitializationParameters initializationParameters)
        {
            throw new NotSupportedException("The launcher takes the speed estimation settings.");
        }

        public void AddPlates(NoPlateInfo noPlateInfo, IReadOnlyList<PlateInfo> pPlateInfo, object asyncState)
        {
            throw new NotSupportedException("The launcher hands the reads to the stand-in's read strategy.");
        }

        private sealed class Vehicle
        {
            public string Text;
            public PlateInfo Best;
            public object AsyncState;
            public int Reads;
        }

        private sealed class TriggerWindow
        {
            public DateTime Start;
            public DateTime End;
            public DateTime NoPlate;
            public object Context;
            public PlateInfo Best;
            public object AsyncState;
            public int Reads;
        }
    }
}
