/*
 * Snapshots when recent events last happened, together with connection state, location and video
 * stream names, stamped with the UTC time the snapshot was made.
 */
using System;
using System.Collections.Generic;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
    public class LastActivities
    {
        #region Constructors

        public LastActivities()
        {
            // ReferenceTime is the UTC time at construction; the four Last* times start at
            // DateTime.MinValue, which a reader can test to see whether a time was ever set.
            ReferenceTime = DateTime.UtcNow;
            LastLogin = DateTime.MinValue;
            LastReboot = DateTime.MinValue;
            LastAppRestart = DateTime.MinValue;
            LastTimeSync = DateTime.MinValue;
            IsExtensionConnected = false;
            Connections = null;
            // Nullable, so null (not known) stays distinct from false; Connections, Coords and
            // VideoStreams also start null rather than empty.
            IsUploadToCloudConnected = null;
            ExtensionName = string.Empty;
            Coords = null;
            VideoStreams = null;
        }

        #endregion Constructors

        #region Properties

        public DateTime ReferenceTime { get; set; }

        public DateTime LastLogin { get; set; }

        public DateTime LastReboot { get; set; }

        public DateTime LastAppRestart { get; set; }

        public DateTime LastTimeSync { get; set; }

        public bool? IsUploadToCloudConnected { get; set; }

        public bool IsExtensionConnected { get; set; }

        public IEnumerable<Tuple<string, bool>> Connections { get; set; }

        public string ExtensionName { get; set; }

        public GpsCoordinates Coords { get; set; }

        public IList<string> VideoStreams { get; set; }

        #endregion Properties
    }
}
