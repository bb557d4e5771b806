/*
 * Carries a notification and the LPM server that sent it to event subscribers; the constructor
 * checks both arguments against null with Guard before storing them in read-only properties.
 */
using System;

using Lantedor.LicensePlateManagement.Protocol.Common.Models.Types;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    public class NotificationInfoEventArgs : EventArgs
    {
        public LpmServer SourceLpmServer { get; }
        public NotificationInfo NotificationInfo { get; }

        public NotificationInfoEventArgs(LpmServer sourceLpmServer, NotificationInfo notificationInfo)
        {
            Guard.CheckForNullArgument(sourceLpmServer, nameof(sourceLpmServer));
            Guard.CheckForNullArgument(notificationInfo, nameof(notificationInfo));

            SourceLpmServer = sourceLpmServer;
            NotificationInfo = notificationInfo;
        }
    }
}
