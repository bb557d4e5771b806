/*
 * Carries GPS information together with the LPM server it came from; the constructor rejects a
 * null GpsInfo through Guard but stores the source server unchecked, so it may be null.
 */
using System;

using Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    public class GpsCoordinatesEventArgs : EventArgs
    {
        public LpmServer SourceLpmServer { get; }

        public GpsInfo GpsInfo { get; }

        public GpsCoordinatesEventArgs(LpmServer sourceLpmServer, GpsInfo gpsInfo)
        {
            Guard.CheckForNullArgument(gpsInfo, nameof(gpsInfo));

            SourceLpmServer = sourceLpmServer;
            GpsInfo = gpsInfo;
        }
    }
}
