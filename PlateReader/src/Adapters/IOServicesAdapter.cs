/*
 * Turns updates from a serial-port satellite receiver into the latest stored position and, from
 * time to time, a system clock adjustment. The constructor creates the receiver module only for a
 * positive port number. Each update handler call stores a new position under a lock. When an
 * adjustment is flagged and the update is usable, it also sets the clock between two plate reader
 * calls. Dispose detaches the handler and releases the module.
 */
using System;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Gps;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Geometry;
using QualaZo.Common.Utilities.Geometry;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Time;
using Lantedor.LicensePlateManagement.Logger;
using Sharp.Hal.Emulator;

namespace Lantedor.LicensePlateManagement.PlateReader.Adapters
{
    [Serializable]
    class IoServicesAdapter : IDisposable
    {
        private readonly GpsModule m_gpsModule;
        private PlateReader m_plateReader;
        private readonly object m_gpsLock = new object();
        private Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Positioning.Gps m_currentGpsCoords;
        private bool m_disposed;
        // Counts position updates so that time adjustments are only requested periodically.
        private uint m_gpsCounterAdjustTime;
        /// <summary>
        /// Stays set until an adjustment is attempted, so a cycle that lacks satellites retries on
        /// each following update.
        /// </summary>
        private bool m_gpsTimeAdjustmentNeeded;

        public Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Positioning.Gps CurrentGpsCoords
        {
            get
            {
                lock (m_gpsLock)
                {
                    return m_currentGpsCoords;
                }
            }

            private set
            {
                lock (m_gpsLock)
                {
                    m_currentGpsCoords = value;
                }
            }
        }

        public bool SynchronizeTimeWithGps { get; set; }

        public IoServicesAdapter(PlateReader plateReader, int gpsPort)
        {
            m_plateReader = plateReader;

            // A port of zero or less leaves m_gpsModule null, which Dispose checks for.
            if (gpsPort > 0)
            {
                var gpsSettings = GpsSettings.Default;
                gpsSettings.ComPort = gpsPort;
                m_gpsModule = new GpsModule(gpsSettings);
                m_gpsModule.PositionChanged += OnPositionChanged;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~IoServicesAdapter()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                // On the finalizer path disposing is false, so the managed module is left
                // untouched.
                if (disposing && m_gpsModule != null)
                {
                    m_gpsModule.PositionChanged -= OnPositionChanged;
                    m_gpsModule.Dispose();
                }

                m_plateReader = null;
                m_disposed = true;
            }
        }

        public void OnPositionChanged(object sender, GpsEventArgs e)
        {
            // Flag for time adjustment on the first update and then every 50 updates.
            if (m_gpsTimeAdjustmentNeeded == false && m_gpsCounterAdjustTime % 50 == 0)
            {
                m_gpsTimeAdjustmentNeeded = true;
            }

            if (m_gpsTimeAdjustmentNeeded && SynchronizeTimeWithGps &&
                e.SatelliteCount >= 4 && //Makes sure Time is valid (need an almanac)
                e.Timestamp != DateTime.MinValue)
            {
                if (!HardwareAbstractionFactory.Current.CanUpdateClock)
                {
                    Log.LogWarning(nameof(IoServicesAdapter), $"Local clock synchronization skipped on this platform.");
                }
                else
                {
                    // The reader is prepared before the clock moves, and the cameras are
                    // resynchronised only after the new time is set.
                    m_plateReader.PrepareForSystemTimeChange();
                    Time.SetWindowsDateTime(e.Timestamp);
                    m_plateReader.SynchronizeCameraClocks();
                }
                // This is cleared even when the platform refuses, so the warning appears at most
                // once per fifty-update cycle.
                m_gpsTimeAdjustmentNeeded = false;
            }

            // Heading and the next value are fixed at zero, and a missing satellite count is
            // stored as 0.
            CurrentGpsCoords = new Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Positioning.Gps(e.Timestamp, new Point2d(e.Longitude, e.Latitude),
                new Heading(0), 0, e.SatelliteCount ?? 0);

            m_gpsCounterAdjustTime++;
        }
    }
}
